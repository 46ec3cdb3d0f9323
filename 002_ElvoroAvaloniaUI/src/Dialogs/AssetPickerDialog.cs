/*
 * Shows a modal listing the project's image assets as clickable thumbnails and returns the clicked
 * one, or null on cancel. ShowAsync builds the window and hands BuildGrid a callback that closes
 * the window with the clicked asset as its dialog result. BuildGrid wraps one button per asset in
 * a scrolling panel, and AssetThumbnail.Build wires each button's click to that callback, so
 * picking a thumbnail ends the modal directly.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Library.Converters;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// The "pick an image" path: choose a file from the project's Assets collection. Returns the
/// chosen <c>ImageAsset</c>, or <c>null</c> if cancelled. It takes its owner window as an argument;
/// there is no static singleton to hang this off.
/// </summary>
public static class AssetPickerDialog
{
    private const double ThumbnailSize = 104;

    public static async Task<ImageAsset?> ShowAsync(TopLevel? topLevel, IReadOnlyList<ImageAsset> assets)
    {
        // A dialog needs a Window owner, so any other TopLevel, or null, returns null at once
        // without showing anything.
        if (topLevel is not Window owner) return null;

        var window = new Window
        {
            Title = "Add from Assets",
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 640,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var cancel = new Button { Content = "Cancel", MinWidth = 96, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        // Closing with null makes the awaited ShowDialog result null, and IsCancel also routes the
        // Escape key to this click.
        cancel.Click += (_, _) => window.Close(null);

        var header = new TextBlock { Text = "Add from Assets" };
        header.Classes.Add("header-section");

        // With no assets a message replaces the grid; otherwise each thumbnail click closes the
        // window with its asset, which ShowDialog then returns.
        Control body = assets.Count == 0
            ? EmptyState()
            : BuildGrid(assets, asset => window.Close(asset));

        var dock = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(cancel, Dock.Bottom);
        header.Margin = new Thickness(0, 0, 0, 12);
        cancel.Margin = new Thickness(0, 16, 0, 0);
        dock.Children.Add(header);
        dock.Children.Add(cancel);
        // The body is added last because LastChildFill gives only the last child the space left
        // after the docked header and Cancel button.
        dock.Children.Add(body);
        window.Content = dock;

        return await window.ShowDialog<ImageAsset?>(owner);
    }

    private static Control EmptyState()
    {
        var text = new TextBlock
        {
            Text = "No images in the project yet. Use “From File…” to import one.",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320
        };
        text.Classes.Add("empty-state");
        return text;
    }

    private static Control BuildGrid(IReadOnlyList<ImageAsset> assets, Action<ImageAsset> onPick)
    {
        var grid = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var asset in assets)
            grid.Children.Add(BuildThumbnailButton(asset, onPick));

        // Horizontal scrolling is disabled so the WrapPanel gets a bounded width and wraps: each
        // cell is 104 + 8 = 112 wide plus 4 + 4 margin, 120 in all, so four fit in 560 (480) and a
        // fifth (600) would not.
        return new ScrollViewer
        {
            Content = grid,
            MaxHeight = 420,
            MaxWidth = 560,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
    }

    private static Button BuildThumbnailButton(ImageAsset asset, Action<ImageAsset> onPick)
    {
        // The file name serves as both tooltip and automation name, so screen readers announce the
        // same label the pointer shows.
        var button = AssetThumbnail.Build(asset, ThumbnailSize, onPick, System.IO.Path.GetFileName(asset.LocalPath));
        button.Width = ThumbnailSize + 8;
        button.Height = ThumbnailSize + 8;
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(4);
        button.CornerRadius = new Avalonia.CornerRadius(8);
        button.ClipToBounds = true;
        return button;
    }
}

/// <summary>
/// Shared thumbnail Button: an image of the asset that invokes the pick callback when clicked.
/// </summary>
internal static class AssetThumbnail
{
    public static Button Build(ImageAsset asset, double imageSize, Action<ImageAsset> onPick, string tooltip)
    {
        var image = new Image
        {
            Width = imageSize,
            Height = imageSize,
            Stretch = Stretch.UniformToFill,
            Source = AssetImageSource.ForThumbnail(asset, imageSize)
        };
        var button = new Button
        {
            Content = image
        };
        ToolTip.SetTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => onPick(asset);
        return button;
    }
}
