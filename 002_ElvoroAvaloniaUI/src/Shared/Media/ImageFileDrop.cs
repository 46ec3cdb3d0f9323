using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Elvoro.AvaloniaUI.Support;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Image files dropped from the file manager. <see cref="EnabledProperty"/> turns a control into a
/// drop zone that hands the accepted image files to the <see cref="IImageFileDropTarget"/> in its
/// DataContext; the static helpers let other drop handlers apply the same rule.
/// </summary>
public static class ImageFileDrop
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(ImageFileDrop));

    /// <summary>The admitted image formats, the same set the pickers offer.</summary>
    private static readonly HashSet<string> AcceptedExtensions = new(
        PickerFileTypes.IconsAndImages.Patterns!.Select(pattern => pattern.TrimStart('*')),
        StringComparer.OrdinalIgnoreCase);

    static ImageFileDrop()
    {
        EnabledProperty.Changed.AddClassHandler<Control>(OnEnabledChanged);
    }

    public static bool GetEnabled(Control control) => control.GetValue(EnabledProperty);

    public static void SetEnabled(Control control, bool value) => control.SetValue(EnabledProperty, value);

    /// <summary>True when the drag carries at least one accepted image file.</summary>
    public static bool CarriesAcceptedFile(IDataTransfer dataTransfer) => AcceptedFiles(dataTransfer).Count > 0;

    /// <summary>The dragged image files in an accepted format; folders and other files are skipped.</summary>
    public static IReadOnlyList<IStorageFile> AcceptedFiles(IDataTransfer dataTransfer)
    {
        if (dataTransfer is null)
            return [];

        return (dataTransfer.TryGetFiles() ?? [])
            .OfType<IStorageFile>()
            .Where(file => AcceptedExtensions.Contains(Path.GetExtension(file.Name)))
            .ToList();
    }

    private static void OnEnabledChanged(Control control, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.NewValue is true)
        {
            DragDrop.SetAllowDrop(control, true);
            control.AddHandler(DragDrop.DragOverEvent, OnDragOver);
            control.AddHandler(DragDrop.DropEvent, OnDrop);
        }
        else
        {
            control.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
            control.RemoveHandler(DragDrop.DropEvent, OnDrop);
            DragDrop.SetAllowDrop(control, false);
        }
    }

    private static void OnDragOver(object? sender, DragEventArgs args)
    {
        if (sender is not Control { DataContext: IImageFileDropTarget } || !CarriesAcceptedFile(args.DataTransfer))
            return;

        args.DragEffects = DragDropEffects.Copy;
        args.Handled = true;
    }

    private static async void OnDrop(object? sender, DragEventArgs args)
    {
        if (sender is not Control { DataContext: IImageFileDropTarget target })
            return;

        var files = AcceptedFiles(args.DataTransfer);
        if (files.Count == 0)
            return;

        args.Handled = true;
        await target.AddDroppedImagesAsync(files);
    }
}
