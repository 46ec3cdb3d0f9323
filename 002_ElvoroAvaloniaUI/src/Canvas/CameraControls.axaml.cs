using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Shared.Input;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// Pill-style camera/zoom controls for infinite canvases: zoom out,
/// an editable zoom-% readout, an attached menu button (zoom in/out, zoom to
/// 100%, zoom to fit, and percentage presets), and a zoom-in button. Bind
/// DataContext to a <see cref="Camera"/>.
/// </summary>
public partial class CameraControls : UserControl
{
    public CameraControls()
    {
        InitializeComponent();
        SetPrimaryModifierChrome();
    }

    /// <summary>
    /// The zoom tooltips and menu gestures name the platform's primary
    /// modifier, so they are set here rather than in XAML.
    /// </summary>
    private void SetPrimaryModifierChrome()
    {
        // Chrome is built once in the constructor, so a later change to the platform modifier will
        // not be reflected here.
        var primary = PlatformModifiers.PrimaryDisplayName;

        ToolTip.SetTip(ZoomOutButton, $"Zoom out  ({primary} \u2212)");
        ToolTip.SetTip(ZoomInButton, $"Zoom in  ({primary} +)");

        ZoomInMenuItem.InputGesture = new KeyGesture(Key.OemPlus, PlatformModifiers.Primary);
        ZoomOutMenuItem.InputGesture = new KeyGesture(Key.OemMinus, PlatformModifiers.Primary);
        Reset100MenuItem.InputGesture = new KeyGesture(Key.D0, PlatformModifiers.Primary);
    }

    /// <summary>
    /// The command surface of the owning canvas. When set, zoom to 100% and
    /// zoom to fit are routed through it; otherwise the bound Camera's
    /// commands fire directly.
    /// </summary>
    public static readonly StyledProperty<ICanvasViewCommands?> ViewCommandsProperty =
        AvaloniaProperty.Register<CameraControls, ICanvasViewCommands?>(nameof(ViewCommands));

    public ICanvasViewCommands? ViewCommands
    {
        get => GetValue(ViewCommandsProperty);
        set => SetValue(ViewCommandsProperty, value);
    }

    /// <summary>
    /// Null when the DataContext is not a Camera, so every handler has to tolerate a missing
    /// camera.
    /// </summary>
    private Camera? Camera => DataContext as Camera;

    private void OnPercentKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitPercent();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RestorePercent();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box without Enter discards the edit. Only Enter applies a typed value.
    /// </summary>
    private void OnPercentLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RestorePercent();

    private void CommitPercent()
    {
        var cam = Camera;
        if (cam is null)
            return;
        // Trailing '%' and spaces are stripped so "150%" and "150 %" both parse. Text that yields
        // nothing after trimming fails both parses and leaves the zoom unchanged.
        var text = (PercentBox.Text ?? string.Empty).Trim().TrimEnd('%', ' ');
        // The current culture is tried first so a locale decimal comma works, and invariant
        // culture second so "1.5" still parses under such a locale.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var percent) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
        {
            cam.ZoomToValue(percent);
        }
        // The box is rewritten from ScaleDisplay even after a failed parse, so invalid input never
        // stays on screen.
        RestorePercent();
    }

    private void RestorePercent()
    {
        var cam = Camera;
        if (cam is not null)
            PercentBox.Text = cam.ScaleDisplay;
    }

    private void OnZoomInClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var cam = Camera;
        if (cam is null)
            return;
        cam.ZoomInCommand.Execute(null);
    }

    private void OnZoomOutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var cam = Camera;
        if (cam is null)
            return;
        cam.ZoomOutCommand.Execute(null);
    }

    private void OnReset100Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Route through the canvas view commands when wired.
        if (ViewCommands is { } commands)
        {
            commands.ResetView();
            return;
        }
        var cam = Camera;
        if (cam is null)
            return;
        cam.ResetViewCommand.Execute(null);
    }

    private void OnFitClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewCommands is { } commands)
        {
            commands.FitToContent();
            return;
        }
        var cam = Camera;
        // The Camera path is skipped when CanFit is false. The ViewCommands path above has no such
        // check.
        if (cam is null || !cam.CanFit)
            return;
        cam.ZoomToFitCommand.Execute(null);
    }

    private void OnPresetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Tags are parsed with the invariant culture because the XAML writes them as "50" and
        // "200" no matter what locale the user has.
        if (sender is not Control { Tag: { } tag } ||
            !double.TryParse(tag.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
        {
            return;
        }
        // A preset is handed to ZoomToValue as a percentage, the same unit CommitPercent passes
        // (for example 200, not 2.0).
        Camera?.ZoomToValue(percent);
    }
}
