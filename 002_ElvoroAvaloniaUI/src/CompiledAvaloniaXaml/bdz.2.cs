/*
 * Fills a caller-supplied Avalonia Styles collection with twelve class-based styles for Border and
 * Grid elements: card, interactive card, group box, read-peek host and header, companion title
 * bar, content pane and write surface. PopulatePanelStyles opens one XAML context over the
 * collection. For most styles it pushes the style on the context's parent stack, sets the
 * selector, builds the setters, pops the style and appends it to the collection in source order.
 * Colors are dynamic resource keys resolved through that context, while sizes, thicknesses and
 * radii are fixed numbers. Pointer-over and focus-within variants are appended after their base
 * style, so their setters take over when both match.
 */
namespace CompiledAvaloniaXaml
{
    public partial class bdz
    {
        /// <summary>
        /// xamlIlTopDown is the existing collection that receives the styles. Nothing is cleared
        /// first, so calling this twice on the same collection appends a second copy of every
        /// style.
        /// </summary>
        public static void PopulatePanelStyles(global::System.IServiceProvider xamlIlServices, global::Avalonia.Styling.Styles xamlIlTopDown)
        {
            // The context gets the caller's services, a one-element array holding bki.Singleton,
            // and the theme file's resource URI. Every DynamicResourceExtension below receives
            // this context as its IServiceProvider, so it must exist before any setter value is
            // built.
            XamlIlContext.Context<global::Avalonia.Styling.Styles> xamlIlContext = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(xamlIlServices, new object[] { bki.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/PanelStyles.axaml");
            // RootObject and IntermediateRoot both point at the target collection, so service
            // lookups made through the context treat it as the document root.
            xamlIlContext.RootObject = xamlIlTopDown;
            xamlIlContext.IntermediateRoot = xamlIlTopDown;
            global::Avalonia.Styling.Styles xamlIlParent0 = xamlIlTopDown;
            // Pushes the collection as the bottom frame of the parent stack. Every later push is
            // paired with a pop before its object is added, so the stack is back to this single
            // frame between styles. The matching final pop is near the end of the method.
            xamlIlContext.PushParent(xamlIlParent0);

            global::Avalonia.Styling.Style cardStyle = (new global::Avalonia.Styling.Style());
            {
                // The style is pushed before its setters are built, so markup extensions evaluated
                // inside it find it on the parent stack as their enclosing object.
                xamlIlContext.PushParent(cardStyle);
                // OfType with a null previous selector starts a fresh selector for Border, and
                // Class narrows it, giving the equivalent of Border.card. Only Border elements
                // that carry the card class match; other controls with that class are ignored.
                cardStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "card");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    // The setter itself is pushed while its value is computed, so the extension
                    // sees the setter as its immediate parent.
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    // The setter does not get a fixed brush. It gets a dynamic resource reference
                    // keyed SceneBackgroundFillColorDefaultBrush, so the brush is looked up by key
                    // through the resource tree where the style applies and follows later changes
                    // to that resource.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SceneBackgroundFillColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    // Popping before the setter is added keeps the stack balanced. A missing pop
                    // would leave this setter as the parent seen by every later extension.
                    xamlIlContext.PopParent();
                }
                // The setter joins the style only after its value is fully built and its frame
                // popped.
                cardStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    // Every bordered base style in this method uses the
                    // ControlStrokeColorDefaultBrush key for its border, so changing that one
                    // resource restyles all of their borders together.
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                cardStyle.Add(borderBrush);
                // Thickness arguments are left, top, right, bottom; (1, 1, 1, 1) draws a one-unit
                // border on all four sides.
                cardStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 1, 1, 1) });
                // CornerRadius arguments run top-left, top-right, bottom-right, bottom-left, so
                // all 8 gives evenly rounded corners.
                cardStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(8, 8, 8, 8) });
                // Padding is declared on Decorator, which Border derives from, so it applies here.
                // (12, 10, 12, 10) puts 12 units left and right and 10 above and below the child.
                cardStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(12, 10, 12, 10) });
                xamlIlContext.PopParent();
            }
            // The base card style is appended only after it is complete and popped. Its position
            // in the collection matters to variants that depend on coming after their base.
            xamlIlParent0.Add(cardStyle);

            global::Avalonia.Styling.Style cardInteractiveStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(cardInteractiveStyle);
                // Equivalent to Border.card-interactive. It is a separate class, not an addition
                // to card, so a border needs only this class to get the full look.
                cardInteractiveStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "card-interactive");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    // This is the only difference from the card style: the background key is
                    // ControlFillColorDefaultBrush. Thickness, radius and padding below repeat the
                    // card values exactly.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlFillColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                cardInteractiveStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                cardInteractiveStyle.Add(borderBrush);
                cardInteractiveStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 1, 1, 1) });
                cardInteractiveStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(8, 8, 8, 8) });
                cardInteractiveStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(12, 10, 12, 10) });
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(cardInteractiveStyle);

            global::Avalonia.Styling.Style cardInteractiveHoverStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(cardInteractiveHoverStyle);
                // A second Class call with the name ":pointerover" adds a pseudo-class test,
                // equivalent to Border.card-interactive:pointerover. It matches only while the
                // pointer is over such a border.
                cardInteractiveHoverStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "card-interactive"), ":pointerover");
                // Only the background and border brush change on hover. Thickness, corner radius
                // and padding keep coming from the base card-interactive style, which still
                // matches at the same time.
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlFillColorSecondaryBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                cardInteractiveHoverStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    // Hover swaps the border to the Secondary stroke key, so the outline changes
                    // along with the fill.
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorSecondaryBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                cardInteractiveHoverStyle.Add(borderBrush);
                xamlIlContext.PopParent();
            }
            // Appended after the base style, so while both match, these hover setters override the
            // base ones for the two brush properties.
            xamlIlParent0.Add(cardInteractiveHoverStyle);

            global::Avalonia.Styling.Style groupBoxStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(groupBoxStyle);
                // Equivalent to Border.group-box.
                groupBoxStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "group-box");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    // The LayerFillColorAltBrush key is shared with the write-surface style below,
                    // so both surfaces change together if that resource changes.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LayerFillColorAltBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                groupBoxStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                groupBoxStyle.Add(borderBrush);
                groupBoxStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 1, 1, 1) });
                // The group box is slightly tighter than a card: radius 6 instead of 8 and padding
                // 10 horizontal and 8 vertical instead of 12 and 10.
                groupBoxStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(6, 6, 6, 6) });
                groupBoxStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(10, 8, 10, 8) });
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(groupBoxStyle);

            global::Avalonia.Styling.Style readPeekHostStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(readPeekHostStyle);
                // Equivalent to Border.read-peek-host.
                readPeekHostStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "read-peek-host");
                // Width 320 lies inside the 260 to 1040 range set by the next two setters. Layout
                // clamps the width to MinWidth and MaxWidth, so a width of 2000 is laid out at
                // 1040 and one of 200 at 260.
                readPeekHostStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Layout.Layoutable.WidthProperty, Value = 320d });
                readPeekHostStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Layout.Layoutable.MinWidthProperty, Value = 260d });
                readPeekHostStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Layout.Layoutable.MaxWidthProperty, Value = 1040d });
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    // The host takes the page background brush, not a card fill, so it blends with
                    // the surrounding page.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ApplicationPageBackgroundThemeBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                readPeekHostStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                readPeekHostStyle.Add(borderBrush);
                // (1, 0, 1, 0) draws side borders only, with nothing on top or bottom. The next
                // setter keeps the corners square to match.
                readPeekHostStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 0, 1, 0) });
                readPeekHostStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(0, 0, 0, 0) });
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(readPeekHostStyle);

            global::Avalonia.Styling.Style readPeekHeaderStyle = (new global::Avalonia.Styling.Style());
            {
                // This style is never pushed on the parent stack because its only setter holds a
                // fixed brush and no markup extension needs the context. Equivalent to
                // Grid.read-peek-header.
                readPeekHeaderStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Grid)), "read-peek-header");
                // Grid's background is the Panel property. A Transparent brush, unlike no brush,
                // makes the whole grid area hit-testable, so the pointer-over rule below matches
                // anywhere in the header and not only over its children.
                readPeekHeaderStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Panel.BackgroundProperty, Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Colors.Transparent) });
            }
            xamlIlParent0.Add(readPeekHeaderStyle);

            global::Avalonia.Styling.Style readPeekHeaderHoverStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(readPeekHeaderHoverStyle);
                // Equivalent to Grid.read-peek-header:pointerover. It relies on the transparent
                // base background above to receive pointer input across the header.
                readPeekHeaderHoverStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Grid)), "read-peek-header"), ":pointerover");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Panel.BackgroundProperty;
                    // Added after the transparent base style, so while hovered this subtle fill
                    // replaces the transparent one.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SubtleFillColorSecondaryBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                readPeekHeaderHoverStyle.Add(background);
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(readPeekHeaderHoverStyle);

            global::Avalonia.Styling.Style companionTitleBarStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(companionTitleBarStyle);
                // Equivalent to Border.companion-title-bar.
                companionTitleBarStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "companion-title-bar");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    // The title bar's background key is LayerOnAcrylicFillColorDefaultBrush; it is
                    // the only style here that uses that key.
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LayerOnAcrylicFillColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                companionTitleBarStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                companionTitleBarStyle.Add(borderBrush);
                // (0, 0, 0, 1) draws only a bottom rule that separates the title bar from what
                // follows. No corner radius is set, so corners stay as the control's default.
                companionTitleBarStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(0, 0, 0, 1) });
                // Padding is 6 units horizontally and 4 vertically, the smallest in this method.
                companionTitleBarStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(6, 4, 6, 4) });
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(companionTitleBarStyle);

            global::Avalonia.Styling.Style contentPaneStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(contentPaneStyle);
                // Equivalent to Border.content-pane. It shares the card's colors, border and
                // radius but adds its own padding and alignment.
                contentPaneStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "content-pane");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SceneBackgroundFillColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                contentPaneStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                contentPaneStyle.Add(borderBrush);
                contentPaneStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 1, 1, 1) });
                contentPaneStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(8, 8, 8, 8) });
                // At 16 horizontal and 14 vertical, this is the largest padding of the panel
                // styles here.
                contentPaneStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(16, 14, 16, 14) });
                // Stretch fills the available width.
                contentPaneStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = global::Avalonia.Layout.HorizontalAlignment.Stretch });
                // Top keeps the pane at its content height at the top of its slot instead of
                // stretching it vertically.
                contentPaneStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Value = global::Avalonia.Layout.VerticalAlignment.Top });
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(contentPaneStyle);

            global::Avalonia.Styling.Style writeSurfaceStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(writeSurfaceStyle);
                // Equivalent to Border.write-surface. The hover and focus variants below both
                // target this class.
                writeSurfaceStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "write-surface");
                global::Avalonia.Styling.Setter background = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(background);
                    background.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                    background.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LayerFillColorAltBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                writeSurfaceStyle.Add(background);
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                writeSurfaceStyle.Add(borderBrush);
                writeSurfaceStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.BorderThicknessProperty, Value = new global::Avalonia.Thickness(1, 1, 1, 1) });
                // The surface has the smallest rounding of the bordered styles, a radius of 4,
                // with padding of 10 and 8 like the group box.
                writeSurfaceStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Border.CornerRadiusProperty, Value = new global::Avalonia.CornerRadius(4, 4, 4, 4) });
                writeSurfaceStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Controls.Decorator.PaddingProperty, Value = new global::Avalonia.Thickness(10, 8, 10, 8) });
                // The I-beam cursor is set on the Border itself, so it shows over the border's
                // area, padding included, and not only over an input inside it.
                writeSurfaceStyle.Add(new global::Avalonia.Styling.Setter { Property = global::Avalonia.Input.InputElement.CursorProperty, Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Ibeam) });
                // The setter's value is a Transitions collection built in the next lines and
                // attached before the setter is added to the style.
                global::Avalonia.Styling.Setter transitionsSetter = new global::Avalonia.Styling.Setter { Property = global::Avalonia.Animation.Animatable.TransitionsProperty };
                global::Avalonia.Animation.Transitions transitions = new global::Avalonia.Animation.Transitions();
                // One BrushTransition on BorderBrushProperty makes border brush changes from the
                // hover and focus styles below animate, instead of switching at once. Other
                // properties still change instantly.
                global::Avalonia.Animation.BrushTransition borderBrushTransition = new global::Avalonia.Animation.BrushTransition();
                borderBrushTransition.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                // Each border color change takes 120 milliseconds.
                borderBrushTransition.Duration = global::System.TimeSpan.FromMilliseconds(120);
                transitions.Add(borderBrushTransition);
                // The transition is added to the collection before the collection is assigned, so
                // the setter already holds the complete list.
                transitionsSetter.Value = transitions;
                writeSurfaceStyle.Add(transitionsSetter);
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(writeSurfaceStyle);

            global::Avalonia.Styling.Style writeSurfaceHoverStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(writeSurfaceHoverStyle);
                // Equivalent to Border.write-surface:pointerover. Only the border brush changes,
                // and the 120 ms transition in the base style animates the change.
                writeSurfaceHoverStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "write-surface"), ":pointerover");
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorSecondaryBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                writeSurfaceHoverStyle.Add(borderBrush);
                xamlIlContext.PopParent();
            }
            xamlIlParent0.Add(writeSurfaceHoverStyle);

            global::Avalonia.Styling.Style writeSurfaceFocusStyle = (new global::Avalonia.Styling.Style());
            {
                xamlIlContext.PushParent(writeSurfaceFocusStyle);
                // The ":focus-within" pseudo-class matches while the border or any element inside
                // it has focus. Focusing an input inside the surface therefore highlights the
                // surrounding border.
                writeSurfaceFocusStyle.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "write-surface"), ":focus-within");
                global::Avalonia.Styling.Setter borderBrush = (new global::Avalonia.Styling.Setter());
                {
                    xamlIlContext.PushParent(borderBrush);
                    borderBrush.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                    // The focused border uses the accent fill key and contrasts with the stroke
                    // keys used at rest and on hover.
                    borderBrush.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentFillColorDefaultBrush").ProvideValue(((global::System.IServiceProvider)(xamlIlContext)));
                    xamlIlContext.PopParent();
                }
                writeSurfaceFocusStyle.Add(borderBrush);
                xamlIlContext.PopParent();
            }
            // Appended after the hover style. When a focused surface is also under the pointer,
            // both match and this later rule's accent brush wins.
            xamlIlParent0.Add(writeSurfaceFocusStyle);

            // Pops the root frame pushed at the start, leaving the parent stack empty.
            xamlIlContext.PopParent();
            // The context's name scope is attached only when the root is a StyledElement. For any
            // other root, this step is skipped and only the completion below runs.
            if ((object)xamlIlTopDown is global::Avalonia.StyledElement styledElement)
            {
                global::Avalonia.Controls.NameScope.SetNameScope(styledElement, xamlIlContext.AvaloniaNameScope);
            }
            // Completing the scope must come after every style is built, because a completed
            // Avalonia name scope accepts no further name registrations.
            xamlIlContext.AvaloniaNameScope.Complete();
        }
    }
}
