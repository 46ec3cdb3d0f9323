/*
 * Builds Avalonia styles for toolbar controls in code and appends them to a caller-supplied Styles
 * collection. PopulateToolbarStyles is the entry point. It composes selectors with ToolButton and
 * ToolbarPresenter, wraps theme brush lookups in ToolbarResource, and packs each selector and its
 * setters into a Style through ToolbarStyle. Most toggle-button states are styled twice: once on
 * the button and once on the named content presenter inside its template. Styles are appended in a
 * fixed order (default, hover, pressed, checked, checked variants, disabled), so each refining
 * state is added after the base it refines.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class XamlPopulators
    {
        /// <summary>
        /// Every presenter selector matches only a ContentPresenter with this exact name inside a
        /// control template, so a template that names its presenter differently gets none of the
        /// presenter styles.
        /// </summary>
        private const string ToolbarPresenterName = "PART_ContentPresenter";
        /// <summary>
        /// Read as ARGB, the top byte is alpha; zero alpha makes the white brush fully transparent.
        /// </summary>
        private const uint ToolbarTransparentWhite = 0x00FFFFFFu;

        /// <summary>
        /// Adds styles to target in the order written and never removes or reorders existing
        /// entries, so calling it twice on the same collection adds every style twice.
        /// </summary>
        public static void PopulateToolbarStyles(IServiceProvider serviceProvider, Styles target)
        {
            // Tool toggle buttons
            target.Add(ToolbarStyle(x => ToolButton(x),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 5, 9, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                ToolbarResource(TemplatedControl.CornerRadiusProperty, "ControlCornerRadius"),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                ToolbarResource(TemplatedControl.BackgroundProperty, "ControlFillColorDefaultBrush"),
                ToolbarResource(TemplatedControl.ForegroundProperty, "TextFillColorPrimaryBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "ControlStrokeColorDefaultBrush")));

            // Clearing Transitions on the presenter makes brush changes between states take effect
            // at once instead of animating.
            target.Add(ToolbarStyle(x => ToolbarPresenter(ToolButton(x)),
                ToolbarResource(ContentPresenter.BackgroundProperty, "ControlFillColorDefaultBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "ControlStrokeColorDefaultBrush"),
                new Setter(Animatable.TransitionsProperty, null)));

            // The Not(":checked") guard keeps these neutral hover and focus fills off checked
            // buttons, which get accent fills from the checked-state styles below.
            target.Add(ToolbarStyle(x => Selectors.Or(
                    ToolbarPresenter(ToolButton(x).Not(y => y.Class(":checked")).Class(":focus")),
                    ToolbarPresenter(ToolButton(x).Not(y => y.Class(":checked")).Class(":pointerover"))),
                ToolbarResource(ContentPresenter.BackgroundProperty, "ControlFillColorSecondaryBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "ControlStrokeColorSecondaryBrush")));

            // Pressed is matched separately from hover, so a pressed unchecked button shows the
            // tertiary fill.
            target.Add(ToolbarStyle(x => ToolbarPresenter(ToolButton(x).Not(y => y.Class(":checked")).Class(":pressed")),
                ToolbarResource(ContentPresenter.BackgroundProperty, "ControlFillColorTertiaryBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "ControlStrokeColorSecondaryBrush")));

            // Checked state
            target.Add(ToolbarStyle(x => ToolButton(x).Class(":checked"),
                ToolbarResource(TemplatedControl.BackgroundProperty, "AccentFillColorDefaultBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "AccentFillColorDefaultBrush")));

            // Checked presenters switch the foreground to the on-accent text brush so content
            // stays readable on the accent background.
            target.Add(ToolbarStyle(x => ToolbarPresenter(ToolButton(x).Class(":checked")),
                ToolbarResource(ContentPresenter.BackgroundProperty, "AccentFillColorDefaultBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "AccentFillColorDefaultBrush")));

            // Focus and hover on a checked button share one style through Selectors.Or, so both
            // states show the same secondary accent.
            target.Add(ToolbarStyle(x => Selectors.Or(
                    ToolButton(x).Class(":checked").Class(":focus"),
                    ToolButton(x).Class(":checked").Class(":pointerover")),
                ToolbarResource(TemplatedControl.BackgroundProperty, "AccentFillColorSecondaryBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "AccentFillColorSecondaryBrush")));

            target.Add(ToolbarStyle(x => Selectors.Or(
                    ToolbarPresenter(ToolButton(x).Class(":checked").Class(":focus")),
                    ToolbarPresenter(ToolButton(x).Class(":checked").Class(":pointerover"))),
                ToolbarResource(ContentPresenter.BackgroundProperty, "AccentFillColorSecondaryBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "AccentFillColorSecondaryBrush")));

            // The pressed accent is kept apart from hover so a click is visible even on an already
            // checked button.
            target.Add(ToolbarStyle(x => ToolButton(x).Class(":checked").Class(":pressed"),
                ToolbarResource(TemplatedControl.BackgroundProperty, "AccentFillColorTertiaryBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "AccentFillColorTertiaryBrush")));

            target.Add(ToolbarStyle(x => ToolbarPresenter(ToolButton(x).Class(":checked").Class(":pressed")),
                ToolbarResource(ContentPresenter.BackgroundProperty, "AccentFillColorTertiaryBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "AccentFillColorTertiaryBrush")));

            // Disabled state
            target.Add(ToolbarStyle(x => ToolButton(x).Class(":disabled"),
                ToolbarResource(TemplatedControl.BackgroundProperty, "ControlFillColorDisabledBrush"),
                ToolbarResource(TemplatedControl.ForegroundProperty, "TextFillColorDisabledBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "ControlStrokeColorDefaultBrush"),
                new Setter(Visual.OpacityProperty, 0.6)));

            // Opacity is set on both the button and its presenter, and visual opacity multiplies
            // down the tree, so presenter content renders at 0.6 × 0.6 = 0.36.
            target.Add(ToolbarStyle(x => ToolbarPresenter(ToolButton(x).Class(":disabled")),
                ToolbarResource(ContentPresenter.BackgroundProperty, "ControlFillColorDisabledBrush"),
                ToolbarResource(ContentPresenter.ForegroundProperty, "TextFillColorDisabledBrush"),
                ToolbarResource(ContentPresenter.BorderBrushProperty, "ControlStrokeColorDefaultBrush"),
                new Setter(Visual.OpacityProperty, 0.6)));

            // Highlighted action buttons
            target.Add(ToolbarStyle(x => ToolbarPresenter(x.OfType<Button>().Class("active").Class(":pointerover")),
                new Setter(Visual.OpacityProperty, 0.88)));

            // Only Buttons carrying the "active" class are matched; a pressed one dims to 0.75,
            // below the 0.88 used on hover.
            target.Add(ToolbarStyle(x => ToolbarPresenter(x.OfType<Button>().Class("active").Class(":pressed")),
                new Setter(Visual.OpacityProperty, 0.75)));

            // Separators and menus
            target.Add(ToolbarStyle(x => x.OfType<Border>().Class("separator"),
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 2, 4, 2)),
                ToolbarResource(Border.BackgroundProperty, "TextFillColorTertiaryBrush"),
                new Setter(Visual.OpacityProperty, 0.4)));

            // Child() matches only direct children of the menu panel, so a Button nested deeper,
            // for example inside another panel, keeps its own alignment.
            target.Add(ToolbarStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>(),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)));

            // The horizontal rule mirrors the vertical separator above: a fixed 1-unit height
            // instead of a 1-unit width.
            target.Add(ToolbarStyle(x => x.OfType<Border>().Class("menu-rule"),
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 3, 2, 3)),
                ToolbarResource(Border.BackgroundProperty, "TextFillColorTertiaryBrush"),
                new Setter(Visual.OpacityProperty, 0.3)));

            target.Add(ToolbarStyle(x => x.OfType<ComboBox>().Class("chrome-dropdown"),
                ToolbarResource(TemplatedControl.BackgroundProperty, "ControlFillColorSecondaryBrush"),
                ToolbarResource(TemplatedControl.BorderBrushProperty, "ControlStrokeColorDefaultBrush")));

            // Colour swatch chips
            target.Add(ToolbarStyle(x => x.OfType<Button>().Class("swatch-chip"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(3, 3, 3, 3)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 3, 3)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(ToolbarTransparentWhite)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999, 999, 999, 999))));

            // The presenter gets the same transparent brush as the chip itself, so a chip shows no
            // fill until the hover style below applies.
            target.Add(ToolbarStyle(x => ToolbarPresenter(x.OfType<Button>().Class("swatch-chip")),
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(ToolbarTransparentWhite))));

            // Hover adds a subtle fill only to the presenter, leaving the chip's own transparent
            // background in place.
            target.Add(ToolbarStyle(x => ToolbarPresenter(x.OfType<Button>().Class("swatch-chip").Class(":pointerover")),
                ToolbarResource(ContentPresenter.BackgroundProperty, "SubtleFillColorTertiaryBrush")));
        }

        /// <summary>
        /// Shared base for every tool-button selector: a ToggleButton carrying the "tool" class,
        /// onto which callers chain further pseudo-classes.
        /// </summary>
        private static Selector ToolButton(Selector selector)
        {
            return selector.OfType<ToggleButton>().Class("tool");
        }

        private static Selector ToolbarPresenter(Selector selector)
        {
            // Template() moves matching into the control's template, so the result targets the
            // presenter element rather than the button itself.
            return selector.Template().OfType<ContentPresenter>().Name(ToolbarPresenterName);
        }

        private static Setter ToolbarResource(AvaloniaProperty property, string resourceKey)
        {
            // A DynamicResourceExtension is resolved when the style applies and re-resolved when
            // the resource changes, so a theme switch updates these brushes without rebuilding the
            // styles.
            return new Setter(property, new DynamicResourceExtension(resourceKey));
        }

        /// <summary>
        /// The selector is passed as a function, so Style can supply its own starting selector for
        /// each of the builders above to extend.
        /// </summary>
        private static Style ToolbarStyle(Func<Selector, Selector> selector, params SetterBase[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
            {
                // Setters are added in the order given; passing none yields a style that matches
                // but sets nothing.
                style.Setters.Add(setter);
            }
            return style;
        }
    }
}
