/*
 * Builds, in code, the vertical panel shown for a guided-tour step: a small eyebrow text, a
 * wrapping body text and a list whose rows use a data template for TrackedCheckKindVm.
 * BuildContentTree creates each control and pushes it as the current parent on one shared context
 * while its properties are set, then pops it. Each text and list property is bound through
 * ProvideBinding, which briefly records the target property on that same context. CreateContext
 * builds the context and attaches the host as root object when a root object provider is
 * available.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace Elvoro.AvaloniaUI.Guidance;

public sealed partial class DesktopGuidedTourHost : UserControl
{
    /// <summary>
    /// When set, PopulateTrampoline hands the host to this delegate instead of running the normal
    /// Populate.
    /// </summary>
    private static Action<object> populateOverride;

    private static void PopulateTrampoline(DesktopGuidedTourHost host)
    {
        if (populateOverride is not null)
        {
            populateOverride(host);
            return;
        }
        // Without an override, population runs against a new root service provider created with no
        // parent provider.
        Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), host);
    }

    private partial class XamlClosure_28
    {
        public static unsafe object BuildContentTree(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<DesktopGuidedTourHost> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            StackPanel panel = (StackPanel)root;
            // Each PushParent is matched by a PopParent once that element's properties are set, so
            // the parent stack is back to its starting depth when the root is returned.
            context.PushParent(panel);
            panel.Spacing = 8;
            panel.Margin = new Thickness(0, 0, 0, 20);

            TextBlock eyebrow = new TextBlock();
            ((ISupportInitialize)eyebrow).BeginInit();
            // The child joins the panel first and then gets its class, binding and font size, all
            // between its BeginInit and EndInit.
            panel.Children.Add(eyebrow);
            context.PushParent(eyebrow);
            eyebrow.Classes.Add("guide-eyebrow");
            eyebrow.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, XamlIlHelpers.xww()));
            eyebrow.FontSize = 13;
            context.PopParent();
            ((ISupportInitialize)eyebrow).EndInit();

            TextBlock body = new TextBlock();
            ((ISupportInitialize)body).BeginInit();
            panel.Children.Add(body);
            context.PushParent(body);
            body.Classes.Add("guide-body");
            body.TextWrapping = TextWrapping.Wrap;
            body.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, XamlIlHelpers.xwy()));
            context.PopParent();
            ((ISupportInitialize)body).EndInit();

            ItemsControl checks = new ItemsControl();
            ((ISupportInitialize)checks).BeginInit();
            panel.Children.Add(checks);
            context.PushParent(checks);
            // Both the list's items and its visibility come from bindings rather than fixed
            // values.
            checks.Bind(ItemsControl.ItemsSourceProperty, ProvideBinding(context, ItemsControl.ItemsSourceProperty, XamlIlHelpers.xxa()));
            checks.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.xxc()));

            DataTemplate template = new DataTemplate();
            context.PushParent(template);
            template.DataType = typeof(TrackedCheckKindVm);
            // Row controls are not built here; the template holds a factory that calls Build_2
            // with this context whenever a row is created.
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&Build_2, context);
            context.PopParent();
            checks.ItemTemplate = template;
            context.PopParent();
            ((ISupportInitialize)checks).EndInit();

            // This pops the panel itself, matching the first PushParent.
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        public static XamlIlContext.Context<DesktopGuidedTourHost> CreateContext(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<DesktopGuidedTourHost> context = new XamlIlContext.Context<DesktopGuidedTourHost>(
                serviceProvider,
                new object[] { BrushResourceFactory.bgt.Singleton },
                "avares://Elvoro.AvaloniaUI/Guidance/DesktopGuidedTourHost.axaml");
            // A null provider is allowed; the context is then returned without a root object.
            if (serviceProvider != null)
            {
                object rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                if (rootProvider != null)
                {
                    // The root object is cast to DesktopGuidedTourHost, so a provider whose root
                    // is another type makes this cast throw.
                    context.RootObject = (DesktopGuidedTourHost)((IRootObjectProvider)rootProvider).RootObject;
                }
            }
            return context;
        }

        private static CompiledBinding ProvideBinding(
            XamlIlContext.Context<DesktopGuidedTourHost> context,
            AvaloniaProperty targetProperty,
            IPropertyInfo propertyInfo)
        {
            CompiledBindingExtension extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The target property is set only for the ProvideValue call and cleared right after,
            // so a later binding on the same shared context cannot see a stale target.
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
