/*
 * Builds, in code, the visual tree for one feedback-group row, with a padded Border around a
 * StackPanel that holds a five-column row grid and a separator border. The Element helper creates
 * each node: it attaches the node to its parent, makes it the current parent on the shared context
 * while its own children and bindings are set up, and brackets that work in BeginInit/EndInit.
 * Compiled and Resource turn a property path or a resource key into a binding. Both briefly set
 * the context's ProvideTargetProperty, so all building runs through one context created in
 * Build_1.
 */
#nullable disable
#pragma warning disable 1591
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Shared.Controls;
using Context = CompiledAvaloniaXaml.XamlIlContext.Context<Elvoro.AvaloniaUI.BetaReading.Views.FeedbackGroupsView>;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class FeedbackGroupsView : global::Elvoro.AvaloniaUI.Mvvm.BoundViewControl<Elvoro.AvaloniaUI.BetaReading.ViewModels.BetaReadingViewModel>
    {
        private partial class XamlClosure_19
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                // One context serves the whole tree, so its parent stack and target-property slot
                // are shared by every helper call below.
                Context context = CreateContext(serviceProvider);
                var root = new Border();
                // The root is registered on the context before any child is built, so helpers
                // called during building can reach it.
                context.IntermediateRoot = root;
                // The root's attach step does nothing because Build_1 hands the root back to its
                // caller rather than placing it under a parent.
                return Element(context, root, _ => { }, border =>
                {
                    border.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                    // Thickness order is left, top, right, bottom, so this gives 2 on each side
                    // and 1 above and below.
                    border.Padding = new Thickness(2, 1, 2, 1);
                    Element(context, new StackPanel(), panel => border.Child = panel, stack =>
                    {
                        stack.Spacing = 1;
                        stack.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                        Element(context, new Grid(), grid => stack.Children.Add(grid), grid => BuildGroupRow(context, grid));
                        Element(context, new Border(), rule => stack.Children.Add(rule), rule =>
                        {
                            rule.Classes.Add("aggregate-rule");
                            // This rule and the count label bind visibility to the same path
                            // without negation, while the folder icon, name label and overflow
                            // button negate it. When the value is true only the rule and count
                            // show, and when it is false only the other three show.
                            rule.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtl()));
                        });
                    });
                });
            }

            /// <summary>
            /// Fills the row grid: the scope mark, icon slot, warning icon, text stack and overflow
            /// button, one per column.
            /// </summary>
            private static void BuildGroupRow(Context context, Grid grid)
            {
                // Only column 3 is star-sized, so it takes whatever width the four Auto columns
                // leave. That makes its text trim with an ellipsis rather than push the overflow
                // button out of view.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto),
                };

                // With no column set, the mark falls in column 0.
                Element(context, new Border(), mark => grid.Children.Add(mark), mark =>
                {
                    mark.Classes.Add("scope-mark");
                    // The is-scope class is added or removed as the bound value changes, so styles
                    // keyed on that class follow the data.
                    StyledElementExtensions.BindClass(mark, "is-scope", Compiled(context, "class:is-scope", XamlIlHelpers.wtj()), null);
                });

                Element(context, new Panel(), slot => grid.Children.Add(slot), slot =>
                {
                    Grid.SetColumn(slot, 1);
                    // A fixed 16-wide slot keeps the text column aligned even while the icon
                    // inside is hidden.
                    slot.Width = 16;
                    slot.Margin = new Thickness(0, 0, 6, 0);
                    Element(context, new PhosphorIcon(), icon => slot.Children.Add(icon), icon =>
                    {
                        icon.Classes.Add("row-icon");
                        icon.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtl(), negate: true));
                        icon.Bind(PhosphorIcon.IconProperty, Resource(context, PhosphorIcon.IconProperty, "IconFolder"));
                        icon.VerticalAlignment = VerticalAlignment.Center;
                    });
                });

                Element(context, new PhosphorIcon(), warning => grid.Children.Add(warning), warning =>
                {
                    Grid.SetColumn(warning, 2);
                    warning.Margin = new Thickness(0, 0, 6, 0);
                    // This visibility uses the same path as the label's no-group class, so the
                    // warning icon and that class switch on and off together.
                    warning.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtn()));
                    warning.Bind(PhosphorIcon.IconProperty, Resource(context, PhosphorIcon.IconProperty, "IconWarning"));
                    warning.VerticalAlignment = VerticalAlignment.Center;
                    ToolTip.SetTip(warning, "These responses are not assigned to a group.");
                });

                Element(context, new StackPanel(), textStack => grid.Children.Add(textStack), textStack =>
                {
                    Grid.SetColumn(textStack, 3);
                    textStack.Spacing = 1;
                    // A Panel draws all its children in one cell, so the name, count and rename
                    // slot overlap. The bindings decide which of them shows.
                    Element(context, new Panel(), labels => textStack.Children.Add(labels), labels =>
                    {
                        Element(context, new TextBlock(), label => labels.Children.Add(label), label =>
                        {
                            label.Bind(TextBlock.TextProperty, Compiled(context, TextBlock.TextProperty, XamlIlHelpers.wtq()));
                            label.FontWeight = FontWeight.SemiBold;
                            label.FontSize = 12;
                            label.TextTrimming = TextTrimming.CharacterEllipsis;
                            label.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtl(), negate: true));
                            StyledElementExtensions.BindClass(label, "no-group", Compiled(context, "class:no-group", XamlIlHelpers.wtn()), null);
                        });
                        Element(context, new TextBlock(), count => labels.Children.Add(count), count =>
                        {
                            count.Bind(TextBlock.TextProperty, Compiled(context, TextBlock.TextProperty, XamlIlHelpers.wts()));
                            count.Classes.Add("aggregate-label");
                            count.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtl()));
                            count.TextTrimming = TextTrimming.CharacterEllipsis;
                        });
                        Element(context, new InlineRenameSlot(), rename => labels.Children.Add(rename), rename =>
                        {
                            // The editing state follows its own bound path, separate from the
                            // paths that control the name label's visibility.
                            rename.Bind(InlineRenameSlot.IsEditingProperty, Compiled(context, InlineRenameSlot.IsEditingProperty, XamlIlHelpers.wtv()));
                            rename.BoxName = "GroupRenameBox";
                            // Font size and weight are set as inherited text properties on the
                            // slot, so text inside it picks them up.
                            TextElement.SetFontSize(rename, 12);
                            TextElement.SetFontWeight(rename, FontWeight.SemiBold);
                        });
                    });
                    Element(context, new TextBlock(), caption => textStack.Children.Add(caption), caption =>
                    {
                        caption.Classes.Add("chrome-meta");
                        caption.Bind(TextBlock.TextProperty, Compiled(context, TextBlock.TextProperty, XamlIlHelpers.wtx()));
                        caption.TextTrimming = TextTrimming.CharacterEllipsis;
                    });
                });

                Element(context, new Button(), overflow => grid.Children.Add(overflow), overflow =>
                {
                    Grid.SetColumn(overflow, 4);
                    overflow.Classes.Add("row-action");
                    overflow.Classes.Add("row-overflow");
                    overflow.Margin = new Thickness(6, 0, 0, 0);
                    overflow.VerticalAlignment = VerticalAlignment.Top;
                    overflow.Bind(Visual.IsVisibleProperty, Compiled(context, Visual.IsVisibleProperty, XamlIlHelpers.wtl(), negate: true));
                    // The handler lives on the view root and is reached through the context. The
                    // final false means clicks already marked handled do not invoke it.
                    overflow.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnGroupOverflowClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                    ToolTip.SetTip(overflow, "Group actions");
                    AutomationProperties.SetName(overflow, "Group actions");
                    Element(context, new PhosphorIcon(), icon => overflow.Content = icon, icon =>
                    {
                        icon.Bind(PhosphorIcon.IconProperty, Resource(context, PhosphorIcon.IconProperty, "IconMore"));
                    });
                });
            }

            /// <summary>
            /// Attaching first and configuring second builds the tree top-down. During configure
            /// the element sits on the context's parent stack, so nested Element, Compiled and
            /// Resource calls see it as their nearest parent.
            /// </summary>
            private static T Element<T>(Context context, T element, Action<T> attach, Action<T> configure) where T : StyledElement
            {
                ((ISupportInitialize)element).BeginInit();
                attach(element);
                context.PushParent(element);
                configure(element);
                context.PopParent();
                ((ISupportInitialize)element).EndInit();
                return element;
            }

            /// <summary>
            /// With negate true, Not is put on the path before the property, so the target receives
            /// the logical inverse. A source value of true yields false.
            /// </summary>
            private static BindingBase Compiled(Context context, object targetProperty, IPropertyInfo property, bool negate = false)
            {
                var builder = new CompiledBindingPathBuilder();
                if (negate)
                    builder = builder.Not();
                // The INPC accessor reads the property through change notification, so the target
                // updates whenever the source raises PropertyChanged for it.
                var extension = new CompiledBindingExtension(builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                // The extension reads the target property from the context during ProvideValue, so
                // it must be set just before that call.
                context.ProvideTargetProperty = targetProperty;
                BindingBase binding = extension.ProvideValue(context);
                // Cleared afterwards so a later extension built on this context never sees a stale
                // target.
                context.ProvideTargetProperty = null;
                return binding;
            }

            private static BindingBase Resource(Context context, object targetProperty, string key)
            {
                // A dynamic resource is looked up by key in the element's resource scope and
                // follows that resource if it is replaced later.
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = targetProperty;
                BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }
        }
    }
}
#pragma warning restore 1591
