/*
 * One-way binding converter from an ImageAsset to an image. A positive numeric converter parameter
 * selects a thumbnail decode sized from it, and anything else falls back to the full-size display
 * decode capped at 4096 pixels.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Library.Converters
{
    public sealed class ImageAssetToImageSourceConverter : IValueConverter
    {
        public static readonly ImageAssetToImageSourceConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Non-asset values, null included, bind to no image.
            if (value is not ImageAsset asset)
                return null;

            if (!TryDisplaySize(parameter, culture, out var displaySize))
                return AssetImageSource.For(asset);

            return AssetImageSource.ForThumbnail(asset, displaySize);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException("ImageAssetToImageSourceConverter is one-way only.");

        private static bool TryDisplaySize(object? parameter, CultureInfo culture, out double displaySize)
        {
            displaySize = 0;
            // Parsing uses the binding's culture. A zero or negative size is rejected here, so it
            // never reaches ForThumbnail, which throws for it. Example: parameter "48" yields a
            // 96-pixel thumbnail decode.
            return parameter is not null
                && double.TryParse(parameter.ToString(), NumberStyles.Float, culture, out displaySize)
                && displaySize > 0;
        }
    }
}
