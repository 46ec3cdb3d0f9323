using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Lets an image open large: with <see cref="EnabledProperty"/> set, double-tapping the image
/// opens <see cref="ImagePopoutWindow"/> on it, with the other enabled images of the same window
/// as its gallery. <see cref="SourceAssetProperty"/> names the asset behind the image, so the
/// popout decodes it at screen size rather than enlarging the thumbnail.
/// </summary>
public static class ImagePopout
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Image, bool>("Enabled", typeof(ImagePopout));

    public static readonly AttachedProperty<ImageAsset?> SourceAssetProperty =
        AvaloniaProperty.RegisterAttached<Image, ImageAsset?>("SourceAsset", typeof(ImagePopout));

    static ImagePopout()
    {
        EnabledProperty.Changed.AddClassHandler<Image>(OnEnabledChanged);
    }

    public static bool GetEnabled(Image image) => image.GetValue(EnabledProperty);

    public static void SetEnabled(Image image, bool value) => image.SetValue(EnabledProperty, value);

    public static ImageAsset? GetSourceAsset(Image image) => image.GetValue(SourceAssetProperty);

    public static void SetSourceAsset(Image image, ImageAsset? value) => image.SetValue(SourceAssetProperty, value);

    private static void OnEnabledChanged(Image image, AvaloniaPropertyChangedEventArgs change)
    {
        image.DoubleTapped -= OnDoubleTapped;
        if (change.NewValue is true)
        {
            image.DoubleTapped += OnDoubleTapped;
            image.Cursor = new Cursor(StandardCursorType.Hand);
        }
        else
        {
            image.Cursor = null;
        }
    }

    private static void OnDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (sender is not Image image || image.Source is null)
            return;

        args.Handled = true;
        // The gallery is every popout-enabled image of the same window that shows a picture.
        var gallery = TopLevel.GetTopLevel(image) is Visual root
            ? root.GetVisualDescendants().OfType<Image>().Where(candidate => GetEnabled(candidate) && candidate.Source is not null).ToList()
            : [image];
        if (!gallery.Contains(image))
            gallery.Add(image);
        ImagePopoutWindow.Show(image, gallery);
    }
}
