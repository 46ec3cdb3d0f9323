/*
 * Builds a chip Button whose face and dropdown flyout each show a PhosphorIcon or a 16/14-pixel
 * Image, followed by a text label, and whose tooltip reuses the label's binding path. Build_1
 * creates the root inside a context from CreateContext and pushes the root as the current parent.
 * It then attaches the flyout and the face content, pops the parent and completes initialization
 * before returning the root. Every compiled binding and dynamic resource is created through
 * ProvideValue(context), so all of them are resolved while the root sits on that context's parent
 * stack. Icon and image visibility hang off one boolean path (zji): the Image binds to it directly
 * and the icon binds to its negation, so for any boolean value one is shown and the other hidden.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using System;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views
{
    /// <summary>
    /// View for the classification row of the scene editor. This part
    /// builds the scene type chip: a flyout button showing the scene
    /// type's icon (or image) and name, with the name as its tooltip.
    /// The flyout repeats that header and offers an "Unpin marker"
    /// command.
    /// </summary>
    public partial class SceneMetadataPanel : BoundViewControl<SceneEditorViewModel>
    {
        private partial class XamlClosure_51
        {
            /// <summary>
            /// Returns the fully initialized chip Button typed as object. serviceProvider is used
            /// only to build the context that every markup extension below reads.
            /// </summary>
            public static object Build_1(
                IServiceProvider serviceProvider)
            {
                // The context is typed on SceneMetadataPanel and carries the parent stack and
                // service lookup that the CompiledBindingExtension and DynamicResourceExtension
                // calls consult when ProvideValue runs.
                CompiledAvaloniaXaml.XamlIlContext.Context<SceneMetadataPanel> context = CreateContext(serviceProvider);
                // The root is stored on the context before any child exists, so extensions
                // evaluated while the tree is still being built can reach it.
                context.IntermediateRoot = new Button();
                // BeginInit runs right after this, and the matching EndInit runs only after
                // flyout, content and bindings are all assigned. Property changes made in between
                // are therefore grouped into a single initialization of the Button.
                object root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                // Cast back to Button so the typed Flyout and Content setters and the Bind call
                // can be used on the same instance held in root.
                Button button = (Button)root;
                // The button stays on the context's parent stack until PopParent near the end.
                // Every ProvideValue call below, including those inside the flyout, is evaluated
                // with the button as the current parent.
                context.PushParent(button);
                ((global::Avalonia.StyledElement)(button)).Classes.Add("chip-button");
                ((global::Avalonia.StyledElement)(button)).Classes.Add("color-chip");
                // The tooltip uses the same zix property path as both label TextBlocks. The
                // tooltip and the labels therefore always show the same value and refresh together
                // when that property raises a change notification through the INPC accessor.
                button.Bind(ToolTip.TipProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.zix(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
                ((global::Avalonia.Controls.Button)button).Flyout = new Flyout() {
                    Placement = PlacementMode.Bottom,
                    Content = new StackPanel() {
                        Spacing = 6,
                        Margin = new Thickness(4, 4, 4, 4),
                        MinWidth = 150,
                        Children = {
                            new StackPanel() {
                                // This horizontal row is the flyout header: an icon at FontSize
                                // 16, a 16x16 Image and a "header-group" TextBlock, all centered
                                // vertically and spaced 6 apart. Below it sits the "ghost-add"
                                // button. Its Command binds to the zjn path, its automation name
                                // is the literal "Unpin marker", and its text foreground follows
                                // the ButtonDangerBrush resource dynamically, so it changes with
                                // the theme.
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children = {
                                    new PhosphorIcon() {
                                        // Icon, weight and foreground come from the zja, zjd and
                                        // zjg paths, the same three paths the face icon uses, so
                                        // the header and the face always show the same glyph
                                        // styling. The IsVisible binding further down negates zji,
                                        // so this icon hides exactly when the neighbouring Image
                                        // is shown.
                                        [!PhosphorIcon.IconProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zja(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
,
                                        [!PhosphorIcon.WeightProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
,
                                        [!PhosphorIcon.ForegroundProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
,
                                        FontSize = 16,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Visual.IsVisibleProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Not()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zji(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
                                    },
                                    new Image() {
                                        Width = 16,
                                        Height = 16,
                                        Stretch = Stretch.Uniform,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Visual.IsVisibleProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zji(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
,
                                        [!Image.SourceProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjl(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()) { Converter = global::Elvoro.AvaloniaUI.Library.Converters.ImageAssetToImageSourceConverter.Instance, ConverterParameter = "16" }.ProvideValue(context)
                                    },
                                    new TextBlock() {
                                        Classes = {
                                            "header-group"
                                        },
                                        [!TextBlock.TextProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                            .Property(CompiledAvaloniaXaml.XamlIlHelpers.zix(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build()).ProvideValue(context)
,
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            },
                            new Button() {
                                Classes = {
                                    "ghost-add"
                                },
                                [!Button.CommandProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build()).ProvideValue(context)
,
                                [AutomationProperties.NameProperty] = "Unpin marker",
                                Content = new TextBlock() {
                                    Text = "Unpin marker",
                                    [!TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ButtonDangerBrush").ProvideValue(context)
                                }
                            }
                        }
                    }
                };
                ((global::Avalonia.Controls.Button)button).Content = new StackPanel() {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = {
                        new PhosphorIcon() {
                            // The face repeats the flyout header at a smaller size. The icon uses
                            // FontSize 14 instead of 16, and the Image is 14x14 with
                            // ConverterParameter "14" passed to ImageAssetToImageSourceConverter
                            // instead of "16", with spacing 4 instead of 6. The same zji pair
                            // decides between icon and image. The label uses the "header-card"
                            // class, and its foreground tracks TextFillColorPrimaryBrush as a
                            // dynamic resource.
                            [!PhosphorIcon.IconProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zja(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
,
                            [!PhosphorIcon.WeightProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
,
                            [!PhosphorIcon.ForegroundProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
,
                            FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Visual.IsVisibleProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Not()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zji(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
                        },
                        new Image() {
                            Width = 14,
                            Height = 14,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Visual.IsVisibleProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zji(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
,
                            [!Image.SourceProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zjl(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()) { Converter = global::Elvoro.AvaloniaUI.Library.Converters.ImageAssetToImageSourceConverter.Instance, ConverterParameter = "14" }.ProvideValue(context)
                        },
                        new TextBlock() {
                            [!TextBlock.TextProperty] = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                                .Property(CompiledAvaloniaXaml.XamlIlHelpers.zix(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()).ProvideValue(context)
,
                            Classes = {
                                "header-card"
                            },
                            [!TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillColorPrimaryBrush").ProvideValue(context),
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                };
                // Balances the earlier PushParent so the context's parent stack is left as it was
                // found. It must run after the last ProvideValue call, otherwise later extensions
                // would resolve against a different parent.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                // The caller receives the same instance stored in IntermediateRoot, now fully
                // initialized, and must cast it to Button to use it as one.
                return root;
            }
        }
    }
}
