/*
 * Builds SolidColorBrush objects whose Color follows a named color resource through a dynamic
 * resource binding, with one static builder per brush that takes an IServiceProvider and returns
 * the brush as object. Three keys appear: TextFillSecondaryColor, TextFillDisabledColor and
 * TextFillPrimaryColor, and builders that share a key differ only in name. Every builder follows
 * the same steps. It gets a context from CreateContext, pushes the new brush as parent and sets
 * the target property to ColorProperty. It then asks a DynamicResourceExtension for a binding,
 * clears the target property, binds Color, pops the parent and returns the brush.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace CompiledAvaloniaXaml
{
    public partial class BrushResourceFactory
    {
        private partial class BrushClosure
        {
            /// <summary>
            /// Returns a new brush whose Color is never assigned directly; it comes only from the
            /// binding to TextFillSecondaryColor, so the brush shows whatever that resource
            /// currently holds.
            /// </summary>
            public static object BuildSecondaryTextBrush1(IServiceProvider serviceProvider)
            {
                // The context wraps serviceProvider and carries the parent stack and the
                // target-property slot that the steps below set and clear, so everything the
                // extension learns about where its value goes comes through this object.
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // Starts with no color of its own; until the binding supplies one, Color keeps the
                // property's default.
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                // Pushing the brush makes it the innermost parent while the extension runs, so the
                // extension can see the object it is being applied to; it stays pushed until after
                // ProvideValue and Bind.
                context.PushParent(parent = (brush));
                // target, parent and brush all name the same instance, so binding target is the
                // same as binding the brush that is returned.
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The key must match a resource key exactly; it is only stored here, and the
                // lookup itself happens later inside the binding.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                // Set just before ProvideValue so the extension can tell which property its value
                // feeds, here a Color on a brush.
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // For a dynamic resource the result is a binding rather than a color, so the
                // lookup happens when the binding is applied and again whenever the resource
                // changes, for example on a theme variant switch.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                // Cleared right after the one extension call, so the context does not keep
                // reporting ColorProperty to anything that reads it later.
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                // Popped only after the binding is attached, which matches the earlier push and
                // returns the parent stack to the depth it had before this builder ran.
                context.PopParent();
                // Every call returns a different instance; two callers that each invoke this
                // builder get two brushes, each holding its own binding.
                return brush;
            }

            /// <summary>
            /// Same key and steps as BuildSecondaryTextBrush1, so both brushes always show the same
            /// color, yet they are separate objects: setting Opacity on one leaves the other
            /// unchanged.
            /// </summary>
            public static object BuildSecondaryTextBrush2(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // To keep this brush matching BuildSecondaryTextBrush1, both builders must keep
                // the same key string.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// First of seven builders bound to TextFillDisabledColor. All seven have the same
            /// body, so a change to how the disabled color is applied must be repeated in each, or
            /// made once in the resource itself.
            /// </summary>
            public static object BuildDisabledTextBrush1(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // Replacing the TextFillDisabledColor resource at runtime recolors every brush
                // built here, because each brush holds its own live binding to the key.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // ProvideValue depends on ProvideTargetProperty having been set on the line above;
                // if the two lines were swapped, the extension would see the null left by an
                // earlier clear.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// First of seventeen builders bound to TextFillPrimaryColor; all seventeen share one
            /// body and differ only in method name.
            /// </summary>
            public static object BuildPrimaryTextBrush1(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                // The push here and the pop at the end form a strict last-in, first-out pair; any
                // further markup value created inside this method would have to sit between them
                // to see the brush as its parent.
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The key is expected to resolve to a Color, the value type of ColorProperty,
                // since the binding writes the resolved value straight into Color.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Builds another independent TextFillPrimaryColor brush. Trace: a provider gives a
            /// context, brush B is pushed, the extension returns binding X for ColorProperty,
            /// B.Color is bound to X, B is popped and returned.
            /// </summary>
            public static object BuildPrimaryTextBrush2(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The binding comes from a freshly constructed extension, so no binding object is
                // shared between this brush and those from the other builders.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// A TextFillPrimaryColor brush identical in behavior to BuildPrimaryTextBrush1 and
            /// BuildPrimaryTextBrush2, returned as object rather than SolidColorBrush.
            /// </summary>
            public static object BuildPrimaryTextBrush3(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                // Resetting to null after each extension call keeps the target-property slot empty
                // between calls, which every builder here relies on when it sets the slot again.
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Second TextFillDisabledColor builder, matching BuildDisabledTextBrush1 step for
            /// step.
            /// </summary>
            public static object BuildDisabledTextBrush2(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                // After this point the context no longer names ColorProperty, but the binding
                // already obtained keeps its own knowledge of what it feeds.
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                // If ProvideValue or Bind throws, the exception reaches the caller before this
                // line, and no brush is returned.
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor brush; nothing in its body depends on its position among the
            /// other builders, so calls can happen in any order.
            /// </summary>
            public static object BuildPrimaryTextBrush4(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                // Same static ColorProperty as the one assigned to ProvideTargetProperty below, so
                // the property the extension is told about and the property that gets bound always
                // agree.
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Builds a TextFillPrimaryColor brush; each call allocates one brush and one
            /// extension.
            /// </summary>
            public static object BuildPrimaryTextBrush5(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                // The brush is pushed before the extension exists, so it is already on the parent
                // stack when ProvideValue looks for its target.
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Another TextFillPrimaryColor builder. Its Color changes whenever that resource
            /// changes, with no extra code here.
            /// </summary>
            public static object BuildPrimaryTextBrush6(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Third TextFillDisabledColor builder; its brush behaves the same as those from
            /// BuildDisabledTextBrush1 and BuildDisabledTextBrush2.
            /// </summary>
            public static object BuildDisabledTextBrush3(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // With a dynamic resource, a key that cannot be found yet is not resolved at this
                // point; the binding keeps the key, so a resource added later under that name can
                // still supply the color.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder with the standard push, bind and pop sequence.
            /// </summary>
            public static object BuildPrimaryTextBrush7(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Builds a TextFillPrimaryColor brush whose only configured property is Color; Opacity
            /// and Transform keep their defaults.
            /// </summary>
            public static object BuildPrimaryTextBrush8(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                // Must be set again here even though other builders set the same value, because
                // each builder clears the slot before it returns.
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder; returning object lets it share one signature with
            /// every other builder here.
            /// </summary>
            public static object BuildPrimaryTextBrush9(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Fourth TextFillDisabledColor builder, same steps as the earlier disabled-color
            /// builders.
            /// </summary>
            public static object BuildDisabledTextBrush4(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The DynamicResourceExtension stores the key at construction; nothing later in
                // this method changes which key it uses.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder; its brush is mutable and belongs to whoever calls this
            /// method.
            /// </summary>
            public static object BuildPrimaryTextBrush10(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                // PushParent receives the value of the assignment, which is brush itself, so
                // parent is set and pushed in one step.
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Another independent TextFillPrimaryColor brush; several of them can exist and all
            /// follow the same resource.
            /// </summary>
            public static object BuildPrimaryTextBrush11(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The context passed here still has the brush on its parent stack and
                // ColorProperty as target, the two facts the extension reads to build its binding.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder matching the others with that key.
            /// </summary>
            public static object BuildPrimaryTextBrush12(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                // Leaving this pop out would leave the brush on the context's parent stack after
                // return, and anything later using that context would see it as its parent.
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder; the result's Color is bound when returned, but the
            /// first value arrives only once the binding resolves the key.
            /// </summary>
            public static object BuildPrimaryTextBrush13(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder with the shared body; changing the key here would
            /// detach only this brush from the primary text color.
            /// </summary>
            public static object BuildPrimaryTextBrush14(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                // Same reset as in every builder, which keeps the pairing of set and clear
                // balanced inside this one method.
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder; the serviceProvider argument reaches the extension
            /// only through the context made from it.
            /// </summary>
            public static object BuildPrimaryTextBrush15(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Fifth TextFillDisabledColor builder, identical to the fourth apart from its name.
            /// </summary>
            public static object BuildDisabledTextBrush5(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Sixth TextFillDisabledColor builder; it and BuildDisabledTextBrush5 sit next to each
            /// other but are still two separate brushes.
            /// </summary>
            public static object BuildDisabledTextBrush6(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// TextFillPrimaryColor builder placed between two disabled-color builders, following
            /// the same sequence as the other primary ones.
            /// </summary>
            public static object BuildPrimaryTextBrush16(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Seventh and last TextFillDisabledColor builder.
            /// </summary>
            public static object BuildDisabledTextBrush7(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // Produces a dynamic binding even if the resource already exists, so later changes
                // to TextFillDisabledColor still reach this brush.
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                context.PopParent();
                return brush;
            }

            /// <summary>
            /// Last of the TextFillPrimaryColor builders, with the same create, push, bind, pop and
            /// return steps as the sixteen before it.
            /// </summary>
            public static object BuildPrimaryTextBrush17(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                global::Avalonia.Media.SolidColorBrush brush = new global::Avalonia.Media.SolidColorBrush();
                global::Avalonia.Media.SolidColorBrush parent;
                context.PushParent(parent = (brush));
                global::Avalonia.Media.SolidColorBrush target = parent;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Color> colorProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                global::Avalonia.Data.BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)target).Bind(colorProperty, binding);
                // Closes the push made at the start of this builder, so the parent stack ends at
                // its starting depth after a normal return.
                context.PopParent();
                // Returns the one brush created above; the binding attached to it stays active
                // after this method ends.
                return brush;
            }
        }
    }
}
