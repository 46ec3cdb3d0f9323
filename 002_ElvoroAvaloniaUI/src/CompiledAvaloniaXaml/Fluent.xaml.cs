/*
 * Builds solid-color brushes whose Color follows a named color resource through a dynamic resource
 * binding, so each brush picks up a new color whenever that resource changes, for example on a
 * theme switch. Every Build_N method passes the XAML service provider it receives, together with
 * one fixed color key, to the shared CreateDynamicColorBrush helper. Several keys appear in more
 * than one Build_N method, and each call still returns its own brush object. The helper creates an
 * empty brush, makes a DynamicResourceExtension for the key, and binds the brush's ColorProperty
 * to the value that extension provides for the given service provider.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    partial class FluentThemeResources
    {
        private partial class ThemeBrushes
        {
            /// <summary>
            /// The serviceProvider comes from the XAML loading context and is passed on unchanged,
            /// because the dynamic lookup resolves the key relative to where the resource is being
            /// built.
            /// </summary>
            public static object Build_137(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "StrokeColor");
            }

            public static object Build_138(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDefaultColor");
            }

            public static object Build_139(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentSecondaryColor");
            }

            public static object Build_140(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentTertiaryColor");
            }

            public static object Build_141(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDisabledColor");
            }

            /// <summary>
            /// Uses the same key as Build_138 but builds a separate brush, so the two results are
            /// different objects that only share a color source.
            /// </summary>
            public static object Build_142(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDefaultColor");
            }

            public static object Build_143(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentSecondaryColor");
            }

            public static object Build_144(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentTertiaryColor");
            }

            public static object Build_145(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDisabledColor");
            }

            /// <summary>
            /// Build_146, Build_147 and Build_148 all bind to TextOnAccentColor, and each one
            /// returns an independent brush.
            /// </summary>
            public static object Build_146(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "TextOnAccentColor");
            }

            public static object Build_147(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "TextOnAccentColor");
            }

            public static object Build_148(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "TextOnAccentColor");
            }

            public static object Build_149(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "TextOnAccentMutedColor");
            }

            /// <summary>
            /// The Control* keys in Build_150 through Build_153 map fill, hover, press and disabled
            /// states to their own color resources.
            /// </summary>
            public static object Build_150(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "ControlFillColor");
            }

            public static object Build_151(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "ControlHoverColor");
            }

            public static object Build_152(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "ControlPressColor");
            }

            public static object Build_153(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "ControlDisabledColor");
            }

            /// <summary>
            /// StrokeColor is also used by Build_137 and Build_157, so changing that one resource
            /// recolors all three brushes.
            /// </summary>
            public static object Build_154(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "StrokeColor");
            }

            public static object Build_155(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "Stroke2Color");
            }

            public static object Build_156(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "Stroke2Color");
            }

            public static object Build_157(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "StrokeColor");
            }

            public static object Build_158(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDefaultColor");
            }

            public static object Build_159(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentSecondaryColor");
            }

            public static object Build_160(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentTertiaryColor");
            }

            public static object Build_161(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDisabledColor");
            }

            public static object Build_162(IServiceProvider serviceProvider)
            {
                return CreateDynamicColorBrush(serviceProvider, "AccentDefaultColor");
            }

            /// <summary>
            /// Shared helper behind every Build_N method, and the only place in the file where a
            /// brush is created and bound.
            /// </summary>
            private static SolidColorBrush CreateDynamicColorBrush(IServiceProvider serviceProvider, string colorKey)
            {
                // A new brush per call keeps callers from sharing one mutable brush instance.
                var brush = new SolidColorBrush();
                // The extension only records the key here; nothing is looked up until ProvideValue
                // runs.
                var colorResource = new DynamicResourceExtension(colorKey);
                // ProvideValue turns the key into a bindable value tied to the provider's context,
                // and binding it to ColorProperty, instead of assigning a color once, is what lets
                // the brush follow later changes to the resource.
                brush.Bind((AvaloniaProperty)SolidColorBrush.ColorProperty, colorResource.ProvideValue(serviceProvider));
                // The brush is returned already bound, so callers need no further setup before
                // using it.
                return brush;
            }
        }
    }
}
