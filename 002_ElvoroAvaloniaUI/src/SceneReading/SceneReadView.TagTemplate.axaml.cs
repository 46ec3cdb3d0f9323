/*
 * Builds scene tag and chip controls in code for the scene reading view, with the constructor
 * loading the companion markup. The tag template produces one TagReference per item, bound to the
 * name, color and icon members of ISceneTagReadPresentation. The chip builder binds by string
 * paths to whatever data context the chip receives, and shows either a glyph icon or an image
 * before its label.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using global::Elvoro.AppDomain.GlobalSupport;
using global::Elvoro.AvaloniaUI.Library.Converters;
using global::Elvoro.AvaloniaUI.Shared.Controls;
using global::Elvoro.Core;
using global::Elvoro.Rendering.Media.Phosphor;
using global::Elvoro.Viewer.Contracts;

namespace Elvoro.AvaloniaUI.SceneReading;

public partial class SceneReadView : UserControl
{
    public SceneReadView()
    {
        // Loads the companion XAML; controls declared there exist only after this call returns.
        InitializeComponent();
    }

    /// <summary>
    /// Template for a scene tag. The content is deferred, so every presenter
    /// builds its own <see cref="TagReference"/> instance.
    /// </summary>
    private static IDataTemplate CreateTagTemplate() =>
        new FuncDataTemplate<ISceneTagReadPresentation>((_, _) => CreateTagReference());

    /// <summary>
    /// Builds the tag reference for a scene tag: its icon or image, its name
    /// and its color.
    /// </summary>
    private static Control CreateTagReference() => new TagReference
    {
        [!TagReference.TagNameProperty] = new Binding(nameof(ISceneTagReadPresentation.Name)),
        [!TagReference.ColorHexProperty] = new Binding(nameof(ISceneTagReadPresentation.ColorHex)),
        [!TagReference.IconImageProperty] = new Binding(nameof(ISceneTagReadPresentation.IconImage)),
        [!TagReference.IconGlyphProperty] = new Binding(nameof(ISceneTagReadPresentation.IconGlyph)),
        [!TagReference.IconWeightProperty] = new Binding(nameof(ISceneTagReadPresentation.IconWeight)),
    };

    /// <summary>
    /// Builds a chip: a glyph icon when no image is set, otherwise the image,
    /// followed by the label.
    /// </summary>
    private static Control CreateChip()
    {
        // Binding paths here are plain strings resolved at runtime, so renaming a property on the
        // bound item breaks the binding without a compile error. The icon is visible only while
        // IconImage is null.
        var icon = new PhosphorIcon
        {
            [!PhosphorIcon.IconProperty] = new Binding("Icon"),
            [!PhosphorIcon.WeightProperty] = new Binding("IconWeight"),
            [!PhosphorIcon.ForegroundProperty] = new Binding("IconBrush"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IconImage") { Converter = ObjectConverters.IsNull },
        };

        // Visible under the opposite test to the icon, so exactly one of the two shows for any
        // IconImage value. The converter parameter is the string "13", matching the 13-pixel width
        // and height.
        var image = new Image
        {
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IconImage") { Converter = ObjectConverters.IsNotNull },
            [!Image.SourceProperty] = new Binding("IconImage")
            {
                Converter = ImageAssetToImageSourceConverter.Instance,
                ConverterParameter = "13",
            },
        };

        // The same Label value is also the chip's tooltip.
        var label = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            Classes = { "header-card" },
        };

        // Children are added icon, image, label, so whichever icon is visible sits left of the
        // text.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        content.Children.Add(icon);
        content.Children.Add(image);
        content.Children.Add(label);

        // The right and bottom margins of 6 and 4 separate neighboring chips; the border brush
        // comes from each item rather than the chip style.
        return new Border
        {
            Classes = { "chip" },
            [!Border.BorderBrushProperty] = new Binding("BorderBrush"),
            Margin = new Thickness(0, 0, 6, 4),
            [!ToolTip.TipProperty] = new Binding("Label"),
            Child = content,
        };
    }
}
