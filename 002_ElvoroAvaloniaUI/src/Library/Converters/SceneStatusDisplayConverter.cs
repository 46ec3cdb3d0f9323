/*
 * Any value that is not a SceneStatus, null included, is returned unchanged, so the binding shows
 * it as is. ConvertBack always throws NotSupportedException, so a two-way binding fails on
 * write-back.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Elvoro.AppDomain.Workspace.Support.Enums;

namespace Elvoro.AvaloniaUI.Library.Converters
{
    /// <summary>
    /// Maps a raw <see cref="SceneStatus"/> to its user-facing title (the
    /// `SceneStatusDisplay` value). Bind with `Converter={x:Static … }`.
    /// </summary>
    public sealed class SceneStatusDisplayConverter : IValueConverter
    {
        public static readonly SceneStatusDisplayConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is SceneStatus status
                ? SceneStatusDisplay.For(status)
                : value;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException(nameof(SceneStatusDisplayConverter) + " is one-way only.");
    }
}
