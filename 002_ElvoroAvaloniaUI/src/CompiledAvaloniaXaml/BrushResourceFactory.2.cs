/*
 * Builds text brushes that track the current theme. Each public builder passes the service
 * provider it receives, along with one fixed colour resource key, to the shared helper at the
 * bottom of the class. That helper creates a new SolidColorBrush and binds its Color to a dynamic
 * lookup of the key, so the colour follows later changes to that resource instead of being fixed
 * when the brush is built. Only four distinct keys appear, and the numbered variants differ from
 * their base builder only by name. No state is shared between calls.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class BrushResourceFactory
    {
        private partial class BrushClosure
        {
            /// <summary>
            /// The brush is returned as object, so a caller has to cast it back to SolidColorBrush
            /// or IBrush to use brush members.
            /// </summary>
            public static object BuildTextFillSecondaryBrush(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillSecondaryColor");

            public static object BuildTextFillDisabledBrush(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            /// <summary>
            /// Calling this twice gives two separate brushes that both track the same colour
            /// resource.
            /// </summary>
            public static object BuildTextFillPrimaryBrush(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            /// <summary>
            /// This uses the same key as the primary builder, so its result differs only in object
            /// identity. Changing the key here affects this variant alone.
            /// </summary>
            public static object BuildTextFillPrimaryBrushVariant2(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant3(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillDisabledBrushVariant2(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            /// <summary>
            /// The key string must match a colour resource key exactly, because the lookup is by
            /// key. A misspelling is not reported by this code.
            /// </summary>
            public static object BuildTextFillTertiaryBrush(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillTertiaryColor");

            public static object BuildTextFillPrimaryBrushVariant4(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant5(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant6(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillDisabledBrushVariant3(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            public static object BuildTextFillPrimaryBrushVariant7(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant8(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant9(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant10(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant11(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant12(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillDisabledBrushVariant4(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            public static object BuildTextFillDisabledBrushVariant5(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            public static object BuildTextFillPrimaryBrushVariant13(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant14(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant15(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant16(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant17(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            public static object BuildTextFillPrimaryBrushVariant18(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillPrimaryColor");

            /// <summary>
            /// Six builders, including this one, read TextFillDisabledColor, so changing that
            /// resource's value updates all of their brushes together.
            /// </summary>
            public static object BuildTextFillDisabledBrushVariant6(IServiceProvider serviceProvider) =>
                BuildColorBoundBrush(serviceProvider, "TextFillDisabledColor");

            // A solid brush whose colour follows the named theme colour resource.
            private static SolidColorBrush BuildColorBoundBrush(IServiceProvider serviceProvider, string colorKey)
            {
                // The brush starts with its default colour, and the binding below supplies the
                // real value.
                var brush = new SolidColorBrush();
                // Only the key is stored here; no resource lookup happens until ProvideValue is
                // called with a provider.
                var colorResource = new DynamicResourceExtension(colorKey);
                // ProvideValue turns the extension into a binding using the given service
                // provider. Bind then attaches that binding to ColorProperty, so the colour is
                // read again whenever the resource under the key changes. The disposable that Bind
                // returns is discarded, and nothing in this code removes the binding.
                brush.Bind(SolidColorBrush.ColorProperty, colorResource.ProvideValue(serviceProvider));
                // The brush comes back already bound, so callers need no further setup before
                // using it.
                return brush;
            }
        }
    }
}
