using System;
using System.Collections.Generic;
using System.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// Internal wrapper that adapts an <see cref="IPickerEntity"/> into the
/// <see cref="ICheckablePickerEntity"/> surface. The wrapper exposes the
/// underlying entity verbatim via <see cref="Source"/>, while availability
/// is decided by the owning <see cref="EntityPickerControl"/>.
/// </summary>
internal sealed class PickerEntityRow : ICheckablePickerEntity, INotifyPropertyChanged, IDisposable
{
    private readonly EntityPickerControl _owner;
    private readonly INotifyPropertyChanged? _observableSource;
    private bool _isAttached;

    public PickerEntityRow(IPickerEntity source, EntityPickerControl owner)
    {
        Source = source;
        _owner = owner;
        // A source without change notifications leaves this null, and Attach then never
        // subscribes; such rows refresh only through NotifyAvailabilityChanged.
        _observableSource = source as INotifyPropertyChanged;
    }

    public IPickerEntity Source { get; }

    // IPickerEntity pass-through.

    public string? Name              => Source.Name;
    public string? TypeName          => Source.TypeName;
    public IReadOnlyList<string>? GroupPath      => Source.GroupPath;
    public string? GroupIcon         => Source.GroupIcon;
    public PhosphorWeight GroupIconWeight  => Source.GroupIconWeight;
    public string? GroupIconColorHex => Source.GroupIconColorHex;

    public string? Display => Source.Display;

    public ImageAsset? IconAsset => Source.IconAsset;
    public string? IconGlyph    => Source.IconGlyph;
    public PhosphorWeight IconWeight   => Source.IconWeight;
    public string? IconColorHex  => Source.IconColorHex;

    public bool IsGroupHeader => Source.IsGroupHeader;

    /// <summary>
    /// Availability is asked of the owner on every read rather than taken from Source.IsEnabled, so
    /// the owner's rule wins over the entity's own flag.
    /// </summary>
    public bool IsEnabled => _owner.IsEntityAvailable(Source);

    public bool IsChecked
    {
        get => Source is ICheckablePickerEntity c && c.IsChecked;
        set
        {
            // Writes to a source that is not checkable are dropped, so the row then keeps reading
            // false.
            if (Source is ICheckablePickerEntity c) c.IsChecked = value;
        }
    }

    public bool IsIndeterminate => Source is ICheckablePickerEntity c && c.IsIndeterminate;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// <para>Re-evaluate <see cref="IsEnabled"/> and raise
    /// <see cref="PropertyChanged"/> so row chrome can refresh when
    /// availability is driven by a caller-supplied predicate rather than an
    /// observable <see cref="Source"/>.</para>
    /// </summary>
    public void NotifyAvailabilityChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
    }

    // Subscribes to the source's change notifications at most once.
    public void Attach()
    {
        // Without the attached flag a second Attach would add a second handler, and every source
        // change would then be forwarded and rebuild twice.
        if (_isAttached || _observableSource is null) return;
        _observableSource.PropertyChanged += OnSourcePropertyChanged;
        _isAttached = true;
    }

    public void Detach()
    {
        // Detach is a no-op when never attached, so Dispose may run on rows that were never
        // attached or already detached.
        if (!_isAttached || _observableSource is null) return;
        _observableSource.PropertyChanged -= OnSourcePropertyChanged;
        _isAttached = false;
    }

    public void Dispose() => Detach();

    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The source's event args are forwarded unchanged, so listeners on the row see the
        // source's property names, which match the row's pass-through members.
        PropertyChanged?.Invoke(this, e);
        // A null / empty PropertyName means every property may have
        // changed, so availability is re-evaluated in that case too.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(IPickerEntity.IsEnabled))
        {
            // The owning control rebuilds for an availability change on every IsEnabled
            // notification from any source row, so a burst of source changes triggers one rebuild
            // each.
            _owner.RebuildForAvailabilityChange();
        }
    }
}

/// <summary>
/// Returns <c>true</c> when the value is an <see cref="IPickerEntity"/> that
/// carries either an icon glyph or an icon asset.
/// </summary>
internal sealed class PickerEntityHasIconConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// One shared stateless instance serves all bindings.
    /// </summary>
    public static readonly PickerEntityHasIconConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is IPickerEntity e && (e.IconGlyph != null || e.IconAsset != null);

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Event args for a context request on a picker entity.
/// </summary>
public sealed class PickerEntityContextEventArgs : EventArgs
{
    public PickerEntityContextEventArgs(IPickerEntity entity) => Entity = entity;

    public IPickerEntity Entity { get; }

    /// <summary>
    /// Set to true once a handler has dealt with the request.
    /// </summary>
    public bool Handled { get; set; }
}
