using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Colour picker dialog. It shows a compact spectrum with a value slider and a grid of preset
/// swatches. Below them is a row of recently used colours, kept for the lifetime of the process.
/// It also has a before/after preview, hex entry and an eyedropper: the in-app dropper, or the
/// screen-wide dropper on Windows.
/// </summary>
public partial class ColorPickerWindow : Window
{
    private const int MaxRecentColors = 8;
    private readonly Button _cancelButton;
    private readonly Button _inAppEyedropperButton;
    private readonly ColorView _picker;
    /// <summary>
    /// Set by Commit on Select or Cancel, or by OnClosed with null when the window is closed any
    /// other way. TrySetResult keeps whichever result came first.
    /// </summary>
    private readonly TaskCompletionSource<Color?> _result = new();
    private readonly TextBox _hexBox;
    private readonly Button _screenEyedropperButton;
    private readonly Button _selectButton;
    private readonly ColorSwatch _beforeSwatch;
    private readonly ColorSwatch _afterSwatch;
    private readonly WrapPanel _swatchGrid;
    private readonly WrapPanel _recentGrid;
    private readonly StackPanel _recentSection;
    private readonly List<Button> _swatchTiles = new();
    private bool _rememberIncomingColorsInRecent;
    private Action<Color>? _previewColor;
    private const double MaxHeightScreenFraction = 0.85;

    private static readonly string[] PresetHexes =
    {
        "#5C7C99", "#3C7773", "#6E8F79", "#4E7648", "#7E6488", "#C39E79",
        "#806039", "#9C8347", "#A8794C", "#A94F3D", "#A05C5C", "#994533"
    };

    /// <summary>
    /// This list is static, so every picker in the process shares one recent list. It holds
    /// "#rrggbb" strings with the newest first.
    /// </summary>
    private static readonly List<string> RecentHexes = new();

    public ColorPickerWindow()
    {
        InitializeComponent();

        // Each lookup throws if its named control is missing from the XAML, so a renamed element
        // fails at construction rather than later.
        _picker = this.FindControl<ColorView>("Picker") ?? throw new InvalidOperationException("Color picker view was not found.");
        _inAppEyedropperButton = this.FindControl<Button>("InAppEyedropperButton")
            ?? throw new InvalidOperationException("In-app eyedropper button was not found.");
        _screenEyedropperButton = this.FindControl<Button>("ScreenEyedropperButton")
            ?? throw new InvalidOperationException("Screen eyedropper button was not found.");
        _selectButton = this.FindControl<Button>("SelectButton") ?? throw new InvalidOperationException("Select button was not found.");
        _cancelButton = this.FindControl<Button>("CancelButton") ?? throw new InvalidOperationException("Cancel button was not found.");
        _hexBox = this.FindControl<TextBox>("HexBox") ?? throw new InvalidOperationException("Hex input was not found.");
        _beforeSwatch = this.FindControl<ColorSwatch>("BeforeSwatch") ?? throw new InvalidOperationException("Before-swatch was not found.");
        _afterSwatch = this.FindControl<ColorSwatch>("AfterSwatch") ?? throw new InvalidOperationException("After-swatch was not found.");
        _swatchGrid = this.FindControl<WrapPanel>("SwatchGrid") ?? throw new InvalidOperationException("Preset swatch grid was not found.");
        _recentGrid = this.FindControl<WrapPanel>("RecentGrid") ?? throw new InvalidOperationException("Recent swatch grid was not found.");
        _recentSection = this.FindControl<StackPanel>("RecentSection") ?? throw new InvalidOperationException("Recent section was not found.");

        BuildSwatchGrid();
        // The hex box is filled before ColorChanged is hooked up. Later changes reach it through
        // OnLiveColorChanged.
        EchoHex(_picker.Color);

        _picker.ColorChanged += (_, args) => OnLiveColorChanged(args.NewColor);

        _hexBox.LostFocus += (_, _) => ApplyHex();
        // Enter applies the hex text without waiting for focus to leave. Handled stops the key
        // from reaching the window as well.
        _hexBox.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            ApplyHex();
            args.Handled = true;
        };

        _selectButton.Click += (_, _) => Commit(_picker.Color);
        _cancelButton.Click += (_, _) => Commit(null);

        // On Windows the screen-wide dropper takes the place of the in-app one.
        _inAppEyedropperButton.IsVisible = !OperatingSystem.IsWindows();
        _screenEyedropperButton.IsVisible = OperatingSystem.IsWindows();

        // Attaches the app's click-away focus behaviour to this window.
        Elvoro.AvaloniaUI.Interactivity.FocusDismissal.AttachClickAway(this);
    }

    public Task<Color?> Result => _result.Task;

    /// <summary>
    /// Configures the picker for one invocation: title, starting colour, the owner the eyedroppers
    /// open over, and an optional callback fired on every live adjustment. Cancel yields null in
    /// <see cref="Result"/>; Select yields the colour the preview last showed.
    /// </summary>
    public void Initialize(string title, Color initial, Window owner, Action<Color>? previewColor = null, bool rememberIncomingColorsInRecent = false)
    {
        Title = title;
        _picker.Color = initial;
        _previewColor = previewColor;
        _rememberIncomingColorsInRecent = rememberIncomingColorsInRecent;

        if (_rememberIncomingColorsInRecent)
        {
            // The initial colour is recorded before BuildRecentGrid so it shows up in this
            // invocation's recent row.
            RememberRecent(initial);
        }

        BuildRecentGrid();
        // This is called directly so the hex box, the After swatch and the preview callback show
        // the initial colour even if setting Color raised no change. The callback therefore fires
        // once with the initial colour.
        OnLiveColorChanged(initial);
        _beforeSwatch.ColorHex = initial.ToRgbHex();

        _inAppEyedropperButton.Click += (_, _) => Elvoro.AvaloniaUI.Corkboard.Canvas.InAppDropperOverlay.Open(owner, picked => _picker.Color = picked);

        if (!OperatingSystem.IsWindows())
            return;

        _screenEyedropperButton.Click += (_, _) =>
        {
            // The OS check is repeated inside the lambda so the Windows-only call is guarded where
            // it is made.
            if (!OperatingSystem.IsWindows())
                return;
            Elvoro.AvaloniaUI.Corkboard.Canvas.DropperOverlay.Open(owner, picked => _picker.Color = picked);
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ClampToWorkingArea();
    }

    private void ClampToWorkingArea()
    {
        if (Screens.Primary?.WorkingArea is not { } work)
            return;

        // The working area is in device pixels and MaxHeight is in DIPs, hence the division by
        // RenderScaling. For example, 1440 px * 0.85 / 1.5 = 816. MinHeight is a floor, so
        // MaxHeight never drops below it.
        MaxHeight = Math.Max(MinHeight, work.Height * MaxHeightScreenFraction / RenderScaling);
        // Position is in pixels too. This only moves the window down so its top edge is not above
        // the working area.
        if (Position.Y < work.Y)
            Position = new PixelPoint(Position.X, work.Y);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            // Dismiss without committing, the same as Cancel.
            Commit(null);
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing by the title bar or by other means yields null, just as Cancel does.
        _result.TrySetResult(null);
        base.OnClosed(e);
    }

    private void BuildSwatchGrid()
    {
        foreach (string hex in PresetHexes)
        {
            var color = Color.Parse(hex);
            var tile = SwatchTile(hex, $"Colour {hex}");
            tile.Click += (_, _) => ApplyPickedColor(color);
            _swatchTiles.Add(tile);
            _swatchGrid.Children.Add(tile);
        }
    }

    private void BuildRecentGrid()
    {
        // Drop the old recent tiles from _swatchTiles before rebuilding.
        foreach (var stale in _recentGrid.Children.OfType<Button>().ToArray())
            _swatchTiles.Remove(stale);
        _recentGrid.Children.Clear();

        _recentSection.IsVisible = RecentHexes.Count > 0;
        foreach (var hex in RecentHexes)
        {
            var color = Color.Parse(hex);
            var tile = SwatchTile(hex, $"Recent colour {hex}");
            tile.Click += (_, _) => ApplyPickedColor(color);
            _swatchTiles.Add(tile);
            _recentGrid.Children.Add(tile);
        }

        RefreshSelectedSwatches(_picker.Color);
    }

    /// <summary>One tile holding a filled colour swatch; classed so a selection ring can drape over its content.</summary>
    private static Button SwatchTile(string hex, string automationName)
    {
        var tile = new Button { Tag = hex };
        tile.Content = new ColorSwatch { Size = 18, CornerRadius = new CornerRadius(5), ColorHex = hex };
        // The "swatch-tile" class is what the XAML styles target for hover, press and the
        // "selected" ring.
        tile.Classes.Add("swatch-tile");
        AutomationProperties.SetName(tile, automationName);
        return tile;
    }

    private void ApplyPickedColor(Color color)
    {
        _picker.Color = color;
    }

    private void OnLiveColorChanged(Color color)
    {
        EchoHex(color);
        _afterSwatch.ColorHex = color.ToRgbHex();
        _previewColor?.Invoke(color);
        RefreshSelectedSwatches(color);
    }

    /// <summary>Hover and press feedback come from the .swatch-tile style; this sets the selection ring.</summary>
    private void RefreshSelectedSwatches(Color color)
    {
        foreach (var tile in _swatchTiles)
        {
            // Tag holds the tile's hex. The comparison ignores alpha, and a tile is never selected
            // when its Tag is not a string.
            tile.Classes.Set("selected", tile.Tag is string hex && ColorsMatch(Color.Parse(hex), color));
        }
    }

    private static bool ColorsMatch(Color a, Color b)
    {
        // Alpha is left out because the picker's output is treated as opaque RGB.
        return a.R == b.R && a.G == b.G && a.B == b.B;
    }

    private void EchoHex(Color color)
    {
        // Don't fight the user while they're typing into the hex box.
        if (_hexBox.IsFocused)
            return;

        // Echo colour only, not an alpha pair.
        _hexBox.Text = $"#{color.R:x2}{color.G:x2}{color.B:x2}";
    }

    private void ApplyHex()
    {
        // On invalid text, the box is restored from the picker. The forced echo is needed because
        // the box may still hold focus after Enter, and EchoHex would then skip.
        if (!Color.TryParse(_hexBox.Text, out var color))
        {
            EchoHexForced(_picker.Color);
            return;
        }

        // The picker has no alpha slider, so any alpha in the typed value is dropped.
        var selected = new Color(0xFF, color.R, color.G, color.B);
        _picker.Color = selected;
        // Typed colours only reach the recent list here when the caller opted in. Select records
        // them regardless.
        if (_rememberIncomingColorsInRecent)
        {
            RememberRecent(selected);
            BuildRecentGrid();
        }
    }

    private void EchoHexForced(Color color)
    {
        _hexBox.Text = $"#{color.R:x2}{color.G:x2}{color.B:x2}";
    }

    private void Commit(Color? color)
    {
        // Only Select passes a colour, so cancelling never changes the recent list.
        if (color is { } picked)
            RememberRecent(picked);

        _result.TrySetResult(color);
        Close();
    }

    /// <summary>
    /// Front-first, deduped on the RGB hex (case-insensitive), capped at eight; a preset is already
    /// in the grid above and is not recorded.
    /// </summary>
    private static void RememberRecent(Color color)
    {
        var toRecord = color.ToRgbHex();

        // Presets are never recorded, because they already appear in the grid above.
        if (PresetHexes.Any(p => string.Equals(p, toRecord, StringComparison.OrdinalIgnoreCase)))
            return;

        // Removing first, then inserting at the front, moves an existing entry to the top. For
        // example, [A,B,C] recording B becomes [B,A,C].
        RecentHexes.RemoveAll(hex => string.Equals(hex, toRecord, StringComparison.OrdinalIgnoreCase));
        RecentHexes.Insert(0, toRecord);

        // Trims the oldest entries, so the list never holds more than MaxRecentColors. A ninth
        // distinct colour pushes out the last one.
        if (RecentHexes.Count > MaxRecentColors)
            RecentHexes.RemoveRange(MaxRecentColors, RecentHexes.Count - MaxRecentColors);
    }

    internal static void ResetRecentColorsForTests()
    {
        RecentHexes.Clear();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
