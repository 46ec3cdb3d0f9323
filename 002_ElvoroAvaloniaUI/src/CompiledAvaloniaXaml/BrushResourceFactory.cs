/*
 * Builds solid-color brushes whose Color follows a named color resource through a dynamic resource
 * lookup, so each brush tracks later changes to that resource instead of copying a color once.
 * Every public builder passes a fixed resource key to one private helper and returns the new brush
 * as object. The service provider handed to each builder is passed through to the helper, because
 * the dynamic resource extension needs it to resolve the key. Several builders pass the same key,
 * but each call still creates its own separate brush.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class BrushResourceFactory
    {
        private partial class BrushBuilders
        {
            /// <summary>
            /// Creates a new brush on every call and ties its Color to the resource named by
            /// colorKey; nothing is cached or shared, so two calls with the same key return two
            /// distinct brushes bound to the same color.
            /// </summary>
            private static SolidColorBrush CreateBrushBoundToColor(IServiceProvider serviceProvider, string colorKey)
            {
                // The brush starts with no Color of its own; its value comes entirely from the
                // binding attached below.
                var brush = new SolidColorBrush();
                // A dynamic resource, unlike a static one, keeps watching its key, so a later
                // change to that color resource reaches the brush.
                var colorResource = new DynamicResourceExtension(colorKey);
                // ProvideValue uses serviceProvider to work out where the key is looked up;
                // binding the result to ColorProperty, rather than assigning a color once, is what
                // keeps the brush live.
                brush.Bind(SolidColorBrush.ColorProperty, colorResource.ProvideValue(serviceProvider));
                return brush;
            }

            /// <summary>
            /// Each accent builder maps its brush onto the matching accent color key; this one
            /// reads "AccentSecondaryColor".
            /// </summary>
            public static object BuildAccentSecondaryBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentSecondaryColor");
            }

            public static object BuildAccentTertiaryBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentTertiaryColor");
            }

            public static object BuildAccentDisabledBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentDisabledColor");
            }

            public static object BuildAccentDefaultBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentDefaultColor");
            }

            /// <summary>
            /// Uses the same key as BuildAccentSecondaryBrush, but because the helper builds a new
            /// brush per call, the result is a separate instance with the same color.
            /// </summary>
            public static object BuildAccentSecondaryBrush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentSecondaryColor");
            }

            public static object BuildAccentTertiaryBrush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentTertiaryColor");
            }

            public static object BuildAccentDisabledBrush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "AccentDisabledColor");
            }

            /// <summary>
            /// Seven builders share "TextOnAccentColor" and five share "TextOnAccentMutedColor", so
            /// changing either color resource recolors every brush built from that key at once.
            /// </summary>
            public static object BuildTextOnAccentBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentBrush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentBrush3(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentMutedBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentMutedColor");
            }

            public static object BuildTextOnAccentBrush4(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentBrush5(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentMutedBrush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentMutedColor");
            }

            public static object BuildTextOnAccentMutedBrush3(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentMutedColor");
            }

            public static object BuildTextOnAccentBrush6(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentBrush7(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentColor");
            }

            public static object BuildTextOnAccentMutedBrush4(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentMutedColor");
            }

            public static object BuildTextOnAccentMutedBrush5(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "TextOnAccentMutedColor");
            }

            /// <summary>
            /// The control builders use one key per state (fill, hover, press and disabled), so
            /// each state's brush can be recolored on its own.
            /// </summary>
            public static object BuildControlFillBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "ControlFillColor");
            }

            public static object BuildControlHoverBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "ControlHoverColor");
            }

            public static object BuildControlPressBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "ControlPressColor");
            }

            public static object BuildControlDisabledBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "ControlDisabledColor");
            }

            /// <summary>
            /// StrokeColor and Stroke2Color are separate keys; BuildStroke2Brush and
            /// BuildStroke2Brush2 both read Stroke2Color and so always show the same color.
            /// </summary>
            public static object BuildStrokeBrush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "StrokeColor");
            }

            public static object BuildStroke2Brush(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "Stroke2Color");
            }

            public static object BuildStroke2Brush2(IServiceProvider serviceProvider)
            {
                return CreateBrushBoundToColor(serviceProvider, "Stroke2Color");
            }
        }
    }
}
