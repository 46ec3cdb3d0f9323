/*
 * Builds two Avalonia Styles collections in code, one tagged with the ReadChromeStyles.axaml
 * resource URI and one with CanvasStyles.axaml. Each has a populate method (abuc, abue) that fills
 * a Styles the caller passes in, and a builder (abud, abuf) that creates an empty Styles, runs the
 * matching populator and returns it; abub does the same with abua. A populator sets up a
 * XamlIlContext over the target collection, appends Style objects with selectors and setters in
 * order, then attaches and completes the context's name scope. Where a setter value is a
 * DynamicResource, the setter and its style are pushed on the context's parent stack while the
 * extension produces its value.
 */
namespace CompiledAvaloniaXaml;
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public partial class bdz
{
    /// <summary>
    /// Creates a new Styles, has abua fill it using the same service provider, and returns the
    /// filled collection.
    /// </summary>
    public static Avalonia.Styling.Styles abub(System.IServiceProvider sp)
    {
        var resources = new Avalonia.Styling.Styles();
        abua(sp, resources);
        return resources;
    }
    /// <summary>
    /// Fills the given collection with scrollbar and PhosphorIcon rules. It needs no parent-stack
    /// pushes because every setter value here is a constant and no markup extension runs.
    /// </summary>
    public static void abuc(System.IServiceProvider sp, Avalonia.Styling.Styles resources)
    {
        // The context carries the service provider, a one-element array holding bdz.bkj.Singleton,
        // and the resource URI these styles are tagged with.
        var __context = new XamlIlContext.Context<Avalonia.Styling.Styles>(
            sp,
            new object[]
            {
                bdz.bkj.Singleton
            },
            "avares://Elvoro.AvaloniaUI/Themes/ReadChromeStyles.axaml");
        // Both the root and the intermediate root are the caller's collection, so any lookup
        // through the context resolves against the object being filled.
        __context.RootObject = resources;
        __context.IntermediateRoot = resources;
        var obj = resources;
        // colors1 and each later stylesN variable refer to this same collection, so every Add
        // below appends to the caller's Styles in source order.
        var colors1 = obj;
        var style0 = new Avalonia.Styling.Style();
        style0.Selector = Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Primitives.ScrollBar));
        // The delay is given in ticks of 100 ns: 1,000,000 ticks is 100 ms, so a ScrollBar waits a
        // tenth of a second before it shows.
        style0.Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.ScrollBar.ShowDelayProperty, System.TimeSpan.FromTicks(1000000L)));
        colors1.Add((Avalonia.Styling.IStyle)style0);
        var styles0 = colors1;
        var style1 = new Avalonia.Styling.Style();
        style1.Selector = Avalonia.Styling.Selectors.OfType(default, typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon));
        // Baseline size for every PhosphorIcon. The ribbon rules below are added later, so they
        // take precedence over it for icons that match them.
        style1.Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.FontSizeProperty, 16d));
        styles0.Add((Avalonia.Styling.IStyle)style1);
        var styles1 = colors1;
        var style2 = new Avalonia.Styling.Style();
        var style3 = style2;
        // Or joins two selectors: a PhosphorIcon anywhere inside a Button with class ribbon-large,
        // or inside a ToggleButton with that class. One style and one setter therefore cover both
        // button kinds.
        style3.Selector = Avalonia.Styling.Selectors.Or((System.Collections.Generic.List<Avalonia.Styling.Selector>)[Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Descendant(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Button)), "ribbon-large")), typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon)), Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Descendant(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Primitives.ToggleButton)), "ribbon-large")), typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon))]);
        // Icons in large ribbon buttons get 20 instead of the baseline 16.
        style3.Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.FontSizeProperty, 20d));
        styles1.Add((Avalonia.Styling.IStyle)style2);
        var styles2 = colors1;
        var style4 = new Avalonia.Styling.Style();
        var style5 = style4;
        style5.Selector = Avalonia.Styling.Selectors.Or((System.Collections.Generic.List<Avalonia.Styling.Selector>)[Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Descendant(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Button)), "ribbon-small")), typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon)), Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Descendant(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Primitives.ToggleButton)), "ribbon-small")), typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon))]);
        // Small ribbon buttons use 18, between the baseline 16 and the large-ribbon 20.
        style5.Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.FontSizeProperty, 18d));
        styles2.Add((Avalonia.Styling.IStyle)style4);
        var styles3 = colors1;
        var style6 = new Avalonia.Styling.Style();
        // Selects a PhosphorIcon inside a ToggleButton that has the checked pseudo-class, then
        // excludes icons carrying the class disclosure-caret or state-glyph. Each Not takes the
        // selector built so far and adds one exclusion, giving two negations chained one after the
        // other.
        style6.Selector = Avalonia.Styling.Selectors.Not(Avalonia.Styling.Selectors.Not(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Descendant(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Primitives.ToggleButton)), ":checked")), typeof(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon)), Avalonia.Styling.Selectors.Class(default, "disclosure-caret")), Avalonia.Styling.Selectors.Class(default, "state-glyph"));
        // Icons in a checked toggle switch to the filled weight; the two excluded classes keep
        // whatever weight they had.
        style6.Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.WeightProperty, Elvoro.Rendering.Media.Phosphor.PhosphorWeight.Fill));
        styles3.Add((Avalonia.Styling.IStyle)style6);
        // The name scope is attached only when the root is a StyledElement. Completion on the next
        // line runs either way.
        if (obj is Avalonia.StyledElement __styledElement)
        {
            Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
        }
        // Completing the scope ends registration of names for this load.
        __context.AvaloniaNameScope.Complete();
    }
    /// <summary>
    /// Creates a new Styles, lets abuc fill it with the chrome rules, and returns it.
    /// </summary>
    public static Avalonia.Styling.Styles abud(System.IServiceProvider sp)
    {
        var resources = new Avalonia.Styling.Styles();
        abuc(sp, resources);
        return resources;
    }
    /// <summary>
    /// Fills the given collection with canvas-surface, legend-pill and workspace hover-tab rules.
    /// Several setter values come from DynamicResource lookups, so this method keeps the context's
    /// parent stack in step with the object being built.
    /// </summary>
    public static void abue(System.IServiceProvider sp, Avalonia.Styling.Styles resources)
    {
        // Same context setup as abuc, but holding bdz.bjl.Singleton and tagged with the canvas
        // styles URI.
        var __context = new XamlIlContext.Context<Avalonia.Styling.Styles>(
            sp,
            new object[]
            {
                bdz.bjl.Singleton
            },
            "avares://Elvoro.AvaloniaUI/Themes/CanvasStyles.axaml");
        __context.RootObject = resources;
        __context.IntermediateRoot = resources;
        var obj = resources;
        var colors3 = obj;
        // The collection stays on the parent stack for the whole method and is popped only after
        // the last style is added.
        __context.PushParent(colors3);
        var styles5 = colors3;
        var style8 = new Avalonia.Styling.Style();
        // Each style containing a resource-backed setter is pushed before its setters are built
        // and popped after them. A markup extension then sees setter, style and collection as its
        // chain of parents.
        __context.PushParent(style8);
        style8.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Canvas)), "free-canvas-surface");
        var style9 = style8;
        var style10 = style8;
        var style12 = new Avalonia.Styling.Setter();
        // The setter is pushed just before its DynamicResource extension runs and popped right
        // after its value is assigned.
        __context.PushParent(style12);
        style12.Property = Avalonia.Controls.Panel.BackgroundProperty;
        var bindingExtension17 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ApplicationPageBackgroundThemeBrush");
        // ProvideValue receives the context itself, so the extension can read the current parents
        // and target when it builds its binding.
        var bindingBase111 = bindingExtension17.ProvideValue(__context);
        // Clearing the target property stops the next extension from seeing this setter's property
        // as a stale target.
        __context.ProvideTargetProperty = null;
        style12.Value = bindingBase111;
        __context.PopParent();
        style9.Add((Avalonia.Styling.SetterBase)style12);
        var style18 = new Avalonia.Styling.Setter();
        // ClipToBounds keeps drawn children from painting outside the canvas area.
        style18.Property = Avalonia.Visual.ClipToBoundsProperty;
        style18.Value = true;
        style10.Add((Avalonia.Styling.SetterBase)style18);
        __context.PopParent();
        styles5.Add((Avalonia.Styling.IStyle)style8);
        var styles6 = colors3;
        var style26 = new Avalonia.Styling.Style();
        __context.PushParent(style26);
        // Matches a Canvas carrying both free-canvas-surface and node-chart-surface. It is added
        // after the single-class rule, so for such a canvas its background replaces the page
        // background set above.
        style26.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Canvas)), "free-canvas-surface"), "node-chart-surface");
        var style27 = style26;
        var style28 = new Avalonia.Styling.Setter();
        __context.PushParent(style28);
        style28.Property = Avalonia.Controls.Panel.BackgroundProperty;
        var bindingExtension30 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SceneBackgroundFillColorDefaultBrush");
        var bindingBase277 = bindingExtension30.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style28.Value = bindingBase277;
        __context.PopParent();
        style27.Add((Avalonia.Styling.SetterBase)style28);
        __context.PopParent();
        styles6.Add((Avalonia.Styling.IStyle)style26);
        var styles7 = colors3;
        var style39 = new Avalonia.Styling.Style();
        __context.PushParent(style39);
        // Legend pills combine resource-backed brushes with fixed layout values, so only the brush
        // and shadow setters go through the parent stack.
        style39.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Border)), "legend-pill");
        var style40 = style39;
        var style41 = style39;
        var style43 = new Avalonia.Styling.Setter();
        __context.PushParent(style43);
        style43.Property = Avalonia.Controls.Border.BackgroundProperty;
        var bindingExtension50 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SolidBackgroundFillColorSecondaryBrush");
        var bindingBase430 = bindingExtension50.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style43.Value = bindingBase430;
        __context.PopParent();
        style40.Add((Avalonia.Styling.SetterBase)style43);
        var style51 = style39;
        var style55 = new Avalonia.Styling.Setter();
        __context.PushParent(style55);
        style55.Property = Avalonia.Controls.Border.BorderBrushProperty;
        var bindingExtension62 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush");
        var bindingBase297 = bindingExtension62.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style55.Value = bindingBase297;
        __context.PopParent();
        style51.Add((Avalonia.Styling.SetterBase)style55);
        var style63 = new Avalonia.Styling.Setter();
        style63.Property = Avalonia.Controls.Border.BorderThicknessProperty;
        // Thickness takes left, top, right, bottom: a 1-unit border on all four sides.
        style63.Value = new Avalonia.Thickness(1d, 1d, 1d, 1d);
        style41.Add((Avalonia.Styling.SetterBase)style63);
        var style69 = new Avalonia.Styling.Setter();
        style69.Property = Avalonia.Controls.Border.CornerRadiusProperty;
        // CornerRadius with four equal values rounds every corner by 7.
        style69.Value = new Avalonia.CornerRadius(7d, 7d, 7d, 7d);
        style41.Add((Avalonia.Styling.SetterBase)style69);
        var style71 = new Avalonia.Styling.Setter();
        style71.Property = Avalonia.Controls.Decorator.PaddingProperty;
        // Padding 8, 6, 8, 6 puts 8 units left and right and 6 above and below the pill's content.
        style71.Value = new Avalonia.Thickness(8d, 6d, 8d, 6d);
        style41.Add((Avalonia.Styling.SetterBase)style71);
        var style73 = new Avalonia.Styling.Setter();
        style73.Property = Avalonia.Visual.OpacityProperty;
        // Pills rest at 0.92 opacity. The pointer-over rule below raises this to 1.
        style73.Value = 0.92d;
        style41.Add((Avalonia.Styling.SetterBase)style73);
        var style75 = new Avalonia.Styling.Setter();
        __context.PushParent(style75);
        style75.Property = Avalonia.Controls.Border.BoxShadowProperty;
        var bindingExtension82 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeFloatingOverlayShadow");
        var bindingBase800 = bindingExtension82.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style75.Value = bindingBase800;
        __context.PopParent();
        style41.Add((Avalonia.Styling.SetterBase)style75);
        __context.PopParent();
        styles7.Add((Avalonia.Styling.IStyle)style39);
        var styles8 = colors3;
        var style87 = new Avalonia.Styling.Style();
        // Adds the pointerover pseudo-class to the legend-pill selector. It comes after the base
        // pill rule, so while hovered its opacity of 1 replaces 0.92.
        style87.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Border)), "legend-pill"), ":pointerover");
        var style88 = new Avalonia.Styling.Setter();
        style88.Property = Avalonia.Visual.OpacityProperty;
        style88.Value = 1d;
        style87.Add((Avalonia.Styling.SetterBase)style88);
        styles8.Add((Avalonia.Styling.IStyle)style87);
        var styles9 = colors3;
        var style91 = new Avalonia.Styling.Style();
        __context.PushParent(style91);
        // Header toggles inside legend pills. All values except the foreground are constants set
        // directly on the setter.
        style91.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Primitives.ToggleButton)), "legend-pill-header");
        var style92 = style91;
        var style96 = new Avalonia.Styling.Setter();
        style96.Property = Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        style96.Value = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u);
        style92.Add((Avalonia.Styling.SetterBase)style96);
        var style100 = new Avalonia.Styling.Setter();
        style100.Property = Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
        // Zero border and 2-unit padding on every side keep the header compact inside the pill's
        // own 8/6 padding.
        style100.Value = new Avalonia.Thickness(0d, 0d, 0d, 0d);
        style92.Add((Avalonia.Styling.SetterBase)style100);
        var style102 = new Avalonia.Styling.Setter();
        style102.Property = Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
        style102.Value = new Avalonia.Thickness(2d, 2d, 2d, 2d);
        style92.Add((Avalonia.Styling.SetterBase)style102);
        var style104 = new Avalonia.Styling.Setter();
        style104.Property = Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty;
        style104.Value = 11d;
        style92.Add((Avalonia.Styling.SetterBase)style104);
        var style105 = style92;
        var style108 = new Avalonia.Styling.Setter();
        __context.PushParent(style108);
        style108.Property = Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
        var bindingExtension112 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillColorSecondaryBrush");
        var bindingBase635 = bindingExtension112.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style108.Value = bindingBase635;
        __context.PopParent();
        style105.Add((Avalonia.Styling.SetterBase)style108);
        var style113 = new Avalonia.Styling.Setter();
        style113.Property = Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty;
        // Aligns the header content to the left edge, not the default for the control.
        style113.Value = Avalonia.Layout.HorizontalAlignment.Left;
        style105.Add((Avalonia.Styling.SetterBase)style113);
        __context.PopParent();
        styles9.Add((Avalonia.Styling.IStyle)style91);
        var styles10 = colors3;
        var style115 = new Avalonia.Styling.Style();
        __context.PushParent(style115);
        // Hover-tab cards share the pill's brush and shadow resources but use a 6-unit corner
        // radius, no padding and a width cap.
        style115.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Border)), "workspace-hover-tab");
        var style116 = style115;
        var style117 = style115;
        var style119 = new Avalonia.Styling.Setter();
        __context.PushParent(style119);
        style119.Property = Avalonia.Controls.Border.BackgroundProperty;
        var bindingExtension126 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlFillColorDefaultBrush");
        var bindingBase740 = bindingExtension126.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style119.Value = bindingBase740;
        __context.PopParent();
        style116.Add((Avalonia.Styling.SetterBase)style119);
        var style127 = style115;
        var style131 = new Avalonia.Styling.Setter();
        __context.PushParent(style131);
        style131.Property = Avalonia.Controls.Border.BorderBrushProperty;
        var bindingExtension138 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ControlStrokeColorDefaultBrush");
        var bindingBase611 = bindingExtension138.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style131.Value = bindingBase611;
        __context.PopParent();
        style127.Add((Avalonia.Styling.SetterBase)style131);
        var style139 = new Avalonia.Styling.Setter();
        style139.Property = Avalonia.Controls.Border.BorderThicknessProperty;
        style139.Value = new Avalonia.Thickness(1d, 1d, 1d, 1d);
        style117.Add((Avalonia.Styling.SetterBase)style139);
        var style145 = new Avalonia.Styling.Setter();
        style145.Property = Avalonia.Controls.Border.CornerRadiusProperty;
        style145.Value = new Avalonia.CornerRadius(6d, 6d, 6d, 6d);
        style117.Add((Avalonia.Styling.SetterBase)style145);
        var style147 = new Avalonia.Styling.Setter();
        style147.Property = Avalonia.Controls.Decorator.PaddingProperty;
        style147.Value = new Avalonia.Thickness(0d, 0d, 0d, 0d);
        style117.Add((Avalonia.Styling.SetterBase)style147);
        var style149 = new Avalonia.Styling.Setter();
        style149.Property = Avalonia.Visual.ClipToBoundsProperty;
        style149.Value = true;
        style117.Add((Avalonia.Styling.SetterBase)style149);
        var style151 = new Avalonia.Styling.Setter();
        // The card never grows wider than 380 units, whatever its content measures.
        style151.Property = Avalonia.Layout.Layoutable.MaxWidthProperty;
        style151.Value = 380d;
        style117.Add((Avalonia.Styling.SetterBase)style151);
        var style153 = new Avalonia.Styling.Setter();
        __context.PushParent(style153);
        style153.Property = Avalonia.Controls.Border.BoxShadowProperty;
        var bindingExtension160 = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeFloatingOverlayShadow");
        var bindingBase815 = bindingExtension160.ProvideValue(__context);
        __context.ProvideTargetProperty = null;
        style153.Value = bindingBase815;
        __context.PopParent();
        style117.Add((Avalonia.Styling.SetterBase)style153);
        __context.PopParent();
        styles10.Add((Avalonia.Styling.IStyle)style115);
        var styles11 = colors3;
        var style167 = new Avalonia.Styling.Style();
        // A narrow accent strip: 2 units wide and stretched to the full height it is given.
        style167.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.Border)), "workspace-hover-tab-accent");
        var style168 = style167;
        var style169 = new Avalonia.Styling.Setter();
        style169.Property = Avalonia.Layout.Layoutable.WidthProperty;
        style169.Value = 2d;
        style168.Add((Avalonia.Styling.SetterBase)style169);
        var style171 = new Avalonia.Styling.Setter();
        style171.Property = Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
        style171.Value = Avalonia.Layout.VerticalAlignment.Stretch;
        style168.Add((Avalonia.Styling.SetterBase)style171);
        styles11.Add((Avalonia.Styling.IStyle)style167);
        var styles12 = colors3;
        var style173 = new Avalonia.Styling.Style();
        // The body panel gets the same 8/6 margin as the pill padding, so text sits with that
        // inset from the card edge.
        style173.Selector = Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType(default, typeof(Avalonia.Controls.StackPanel)), "workspace-hover-tab-body");
        var style174 = style173;
        var style175 = new Avalonia.Styling.Setter();
        style175.Property = Avalonia.Layout.Layoutable.MarginProperty;
        style175.Value = new Avalonia.Thickness(8d, 6d, 8d, 6d);
        style174.Add((Avalonia.Styling.SetterBase)style175);
        var style177 = new Avalonia.Styling.Setter();
        // Setting the TextElement font size on the panel lets text elements inside it pick up 11
        // through inheritance unless they set their own.
        style177.Property = Avalonia.Controls.Documents.TextElement.FontSizeProperty;
        style177.Value = 11d;
        style174.Add((Avalonia.Styling.SetterBase)style177);
        styles12.Add((Avalonia.Styling.IStyle)style173);
        // Pops the collection pushed at the start, leaving the parent stack as it was before this
        // method pushed anything.
        __context.PopParent();
        // Same conditional name-scope attach as in abuc, followed by unconditional completion.
        if (obj is Avalonia.StyledElement __styledElement)
        {
            Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
        }
        __context.AvaloniaNameScope.Complete();
    }
    /// <summary>
    /// Creates a new Styles, lets abue fill it with the canvas rules, and returns it.
    /// </summary>
    public static Avalonia.Styling.Styles abuf(System.IServiceProvider sp)
    {
        var resources = new Avalonia.Styling.Styles();
        abue(sp, resources);
        return resources;
    }
}
