/*
 * Builds and returns one card as an Avalonia element tree: a root Border holding a vertical
 * StackPanel, whose first child is a three-column Grid and whose second child is a wrapped body
 * TextBlock. The Grid holds an icon with a header text in column 0, a WrapPanel of two chip
 * buttons and a tag list in column 1, and a badge in column 2. Every element goes through the same
 * steps in the same order: create, BeginInit, attach to its parent, PushParent, set properties and
 * bindings, PopParent, EndInit. Each markup-extension value is produced while
 * context.ProvideTargetProperty names the target property, and the property is cleared right
 * after. Item visuals for the tag list are not built here; the item template hands that work to
 * Build_13.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.SceneReading
{
    public partial class SceneReadView : UserControl
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Returns obj2, the same root Border stored in context.IntermediateRoot, after all of
            /// its descendants have finished EndInit. Each call creates new elements and new
            /// bindings, so two calls never share controls. The method is unsafe only because the
            /// item template takes the address of Build_13 as a function pointer. The
            /// serviceProvider argument is not read directly; it only seeds the context that every
            /// later ProvideValue call receives.
            /// </summary>
            public static unsafe object Build_12(global::System.IServiceProvider serviceProvider)
            {
                // The context carries three things the rest of the method depends on: the root,
                // the stack of parents, and the current target-property slot. Every markup
                // extension below reads these through the context cast to IServiceProvider.
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Elvoro.AvaloniaUI.SceneReading.SceneReadView> context =
                    CreateContext(serviceProvider);
                // The root is recorded before any child exists, so any provider that runs during
                // the build can already reach it.
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
                // obj2 and obj3 are only object-typed aliases of the root Border. obj2 is the
                // return value, and obj3 receives the final EndInit.
                object obj2 = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj2).BeginInit();
                global::Avalonia.Controls.Border border1 = (global::Avalonia.Controls.Border)obj2;
                // This is the first of fifteen PushParent calls. Each one is matched by a
                // PopParent in reverse order, so the stack is empty again before the return.
                // Pushing an element before configuring its children lets resource lookups walk
                // outward from the innermost element.
                context.PushParent(border1);
                object obj3 = obj2;
                // border2 refers to the root only until it is reassigned to the badge Border in
                // grid column 2. Code after that point that uses border2 works on the badge, not
                // the root.
                global::Avalonia.Controls.Border border2 = border1;
                ((global::Avalonia.StyledElement)border2).Classes.Add("group-box");
                ((global::Avalonia.Controls.Decorator)border2).Padding = new global::Avalonia.Thickness(
                    12.0, 10.0, 12.0, 10.0);
                // Padding is 12 units left and right and 10 units top and bottom. The "group-box"
                // class lets a style selector elsewhere target this Border.
                global::Avalonia.Controls.Border border3 = border2;
                // This StackPanel sets no Orientation, so it keeps Avalonia's default vertical
                // stacking. As the Border's single Child, it is the only direct content of the
                // card.
                global::Avalonia.Controls.StackPanel stackPanel1 = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel stackPanel2 = stackPanel1;
                ((global::System.ComponentModel.ISupportInitialize)stackPanel1).BeginInit();
                ((global::Avalonia.Controls.Decorator)border3).Child = (global::Avalonia.Controls.Control)stackPanel1;
                // stackPanel3 and stackPanel5 keep pointing at this outer panel. stackPanel4 is
                // later reused for two other panels, so the body text and the final EndInit must
                // go through stackPanel5 and stackPanel3.
                global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
                global::Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
                context.PushParent(stackPanel4);
                // With only two children, the grid row and the body text, this Spacing of 5 adds a
                // single 5-unit gap between them.
                stackPanel4.Spacing = 5.0;
                global::Avalonia.Controls.StackPanel stackPanel5 = stackPanel4;
                global::Avalonia.Controls.StackPanel stackPanel6 = stackPanel4;
                // Adding the child to Children before setting its properties means the child
                // already sits in the tree while its bindings and resources are resolved.
                global::Avalonia.Controls.Controls controls1 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
                // This Grid is the header row of the card. grid4, grid5 and grid6 are all aliases
                // of it, and grid4 receives its EndInit.
                global::Avalonia.Controls.Grid grid1 = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid grid2 = grid1;
                ((global::System.ComponentModel.ISupportInitialize)grid1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls1).Add(
                    (global::Avalonia.Controls.Control)grid1);
                global::Avalonia.Controls.Grid grid3 = grid2;
                global::Avalonia.Controls.Grid grid4 = grid3;
                context.PushParent(grid4);
                global::Avalonia.Controls.Grid grid5 = grid4;
                global::Avalonia.Controls.Grid grid6 = grid4;
                // Each of the three columns is GridLength(0, GridUnitType 0), which is Auto. The 0
                // value is ignored, and each column is as wide as its content. Capacity is set to
                // 3 so the list already has room for exactly the three additions.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions1 = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions1)
                    .Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)
                 columnDefinitions1).Add(
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0,
                        (global::Avalonia.Controls.GridUnitType)0)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)
                 columnDefinitions1).Add(
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0,
                        (global::Avalonia.Controls.GridUnitType)0)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)
                 columnDefinitions1).Add(
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0,
                        (global::Avalonia.Controls.GridUnitType)0)));
                grid6.ColumnDefinitions = columnDefinitions1;
                // Three columns have two gaps between them, so this spacing adds 2 × 6 = 12 units
                // to the row width.
                grid5.ColumnSpacing = 6.0;
                ((global::Avalonia.Layout.Layoutable)grid5).HorizontalAlignment = (global::Avalonia.Layout
                    .HorizontalAlignment)1;
                ((global::Avalonia.Layout.Layoutable)grid5).VerticalAlignment = (global::Avalonia.Layout
                    .VerticalAlignment)2;
                global::Avalonia.Controls.Controls controls2 = ((global::Avalonia.Controls.Panel)grid5).Children;
                // This panel becomes column 0 of the grid and holds the icon and the header text.
                global::Avalonia.Controls.StackPanel stackPanel7 = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel stackPanel8 = stackPanel7;
                ((global::System.ComponentModel.ISupportInitialize)stackPanel7).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls2).Add(
                    (global::Avalonia.Controls.Control)stackPanel7);
                global::Avalonia.Controls.StackPanel stackPanel9 = stackPanel8;
                // stackPanel4 now means this column-0 panel. The outer panel stays reachable only
                // through stackPanel3 and stackPanel5.
                stackPanel4 = stackPanel9;
                context.PushParent(stackPanel4);
                // The attached Grid.Column is set after the child is added to the grid's Children.
                // Column 0 is also the default, so this assignment only makes the position
                // explicit.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)stackPanel4, 0);
                // Orientation 0 is Horizontal, so the icon and the text sit side by side with a
                // 7-unit gap. The text is centered vertically against the icon.
                stackPanel4.Orientation = (global::Avalonia.Layout.Orientation)0;
                stackPanel4.Spacing = 7.0;
                ((global::Avalonia.Layout.Layoutable)stackPanel4).VerticalAlignment = (global::Avalonia.Layout
                    .VerticalAlignment)2;
                global::Avalonia.Controls.StackPanel stackPanel10 = stackPanel4;
                global::Avalonia.Controls.StackPanel stackPanel11 = stackPanel4;
                global::Avalonia.Controls.Controls controls3 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
                // phosphorIcon1 through phosphorIcon7 all name this one icon. Style-related work
                // goes through the different aliases, but every property lands on the same object.
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon1 =
                    new global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon();
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon2 = phosphorIcon1;
                ((global::System.ComponentModel.ISupportInitialize)phosphorIcon1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls3).Add(
                    (global::Avalonia.Controls.Control)phosphorIcon1);
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon3 = phosphorIcon2;
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon4 = phosphorIcon3;
                context.PushParent(phosphorIcon4);
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon5 = phosphorIcon4;
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon6 = phosphorIcon4;
                global::Avalonia.StyledProperty<string> iconProperty =
                    global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.IconProperty;
                // "IconOutcome" is resolved as a dynamic resource. ProvideValue returns a binding
                // rather than a fixed value, so the Icon string follows the resource if the
                // resource is replaced later.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension1 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("IconOutcome");
                global::System.IServiceProvider serviceProvider1 = (global::System.IServiceProvider)context;
                // The target property is set before ProvideValue so the extension knows which
                // property and type it is producing a value for. It is reset to null right after,
                // so the next extension never sees a stale target. Every extension call below
                // follows this same set, provide and clear sequence.
                context.ProvideTargetProperty = global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.IconProperty;
                global::Avalonia.Data.BindingBase bindingBase1 = dynamicResourceExtension1.ProvideValue(serviceProvider1);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)phosphorIcon6).Bind(
                    (global::Avalonia.AvaloniaProperty)iconProperty, bindingBase1);
                global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon phosphorIcon7 = phosphorIcon5;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty =
                    global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.ForegroundProperty;
                // The Foreground brush comes from a compiled binding whose path holds one property
                // step, from XamlIlHelpers.zxo(). The step is read through an
                // INotifyPropertyChanged-based accessor, so the brush changes whenever the source
                // raises PropertyChanged for that property. The accessor holds the source through
                // a WeakReference.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension1 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxo(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider2 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    global::Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.ForegroundProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding1 =
                    compiledBindingExtension1.ProvideValue(serviceProvider2);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)phosphorIcon7).Bind(
                    (global::Avalonia.AvaloniaProperty)foregroundProperty,
                    (global::Avalonia.Data.BindingBase)compiledBinding1);
                // FontSize 14 sets the icon size. This 14, plus the 7-unit row spacing, gives the
                // 21-unit left margin used on the body text further down.
                phosphorIcon5.FontSize = 14.0;
                ((global::Avalonia.Layout.Layoutable)phosphorIcon5).VerticalAlignment =
                    (global::Avalonia.Layout.VerticalAlignment)2;
                // The element is popped first and then its EndInit is called. EndInit must follow
                // all of the element's own settings, so it is the last step for each element.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)phosphorIcon1).EndInit();
                // controls4 is the same Children collection of the column-0 panel that the icon
                // was added to. Read again, it places the header text after the icon.
                global::Avalonia.Controls.Controls controls4 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
                global::Avalonia.Controls.TextBlock textBlock1 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock2 = textBlock1;
                ((global::System.ComponentModel.ISupportInitialize)textBlock1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls4).Add(
                    (global::Avalonia.Controls.Control)textBlock1);
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                global::Avalonia.Controls.TextBlock textBlock4 = textBlock3;
                context.PushParent(textBlock4);
                global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
                global::Avalonia.Controls.TextBlock textBlock6 = textBlock4;
                // The header text is bound to the single property path from zxq(), against the
                // DataContext the TextBlock inherits.
                global::Avalonia.StyledProperty<string> textProperty =
                    global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxq(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider3 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding2 =
                    compiledBindingExtension2.ProvideValue(serviceProvider3);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)textBlock6).Bind(
                    (global::Avalonia.AvaloniaProperty)textProperty, (global::Avalonia.Data.BindingBase)compiledBinding2);
                ((global::Avalonia.StyledElement)textBlock5).Classes.Add("header-card");
                ((global::Avalonia.Layout.Layoutable)textBlock5).VerticalAlignment =
                    (global::Avalonia.Layout.VerticalAlignment)2;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock1).EndInit();
                // This closes the column-0 panel. stackPanel7 receives its EndInit only after both
                // children have finished theirs.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel7).EndInit();
                global::Avalonia.Controls.Controls controls5 = ((global::Avalonia.Controls.Panel)grid5).Children;
                // This WrapPanel fills column 1. It holds the chip panel and the tag list, so one
                // visibility binding can hide both of them at once.
                global::Avalonia.Controls.WrapPanel wrapPanel1 = new global::Avalonia.Controls.WrapPanel();
                global::Avalonia.Controls.WrapPanel wrapPanel2 = wrapPanel1;
                ((global::System.ComponentModel.ISupportInitialize)wrapPanel1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls5).Add(
                    (global::Avalonia.Controls.Control)wrapPanel1);
                global::Avalonia.Controls.WrapPanel wrapPanel3 = wrapPanel2;
                global::Avalonia.Controls.WrapPanel wrapPanel4 = wrapPanel3;
                context.PushParent(wrapPanel4);
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)wrapPanel4, 1);
                // Orientation 0 is Horizontal, so the chip panel and the tag list are placed left
                // to right and start a new line when the available width runs out.
                wrapPanel4.Orientation = (global::Avalonia.Layout.Orientation)0;
                global::Avalonia.Controls.WrapPanel wrapPanel5 = wrapPanel4;
                global::Avalonia.Controls.WrapPanel wrapPanel6 = wrapPanel4;
                // IsVisible is bound to the path from zxs(). When that value is false, the whole
                // of column 1, chips and tags together, is hidden.
                global::Avalonia.StyledProperty<bool> isVisibleProperty =
                    global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxs(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider4 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding3 = compiledBindingExtension3.ProvideValue(
                    serviceProvider4);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)wrapPanel6).Bind(
                    (global::Avalonia.AvaloniaProperty)isVisibleProperty, (global::Avalonia.Data.BindingBase)compiledBinding3);
                global::Avalonia.Controls.Controls controls6 = ((global::Avalonia.Controls.Panel)wrapPanel4).Children;
                // This inner panel groups the two chip buttons. It has its own IsVisible binding,
                // so the chips can be hidden while the tag list stays visible. Spacing 0 places
                // the chips edge to edge.
                global::Avalonia.Controls.StackPanel stackPanel12 = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel stackPanel13 = stackPanel12;
                ((global::System.ComponentModel.ISupportInitialize)stackPanel12).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls6).Add(
                    (global::Avalonia.Controls.Control)stackPanel12);
                global::Avalonia.Controls.StackPanel stackPanel14 = stackPanel13;
                // stackPanel4 now refers to this chip panel. The column-0 panel it named before is
                // already closed.
                stackPanel4 = stackPanel14;
                context.PushParent(stackPanel4);
                stackPanel4.Orientation = (global::Avalonia.Layout.Orientation)0;
                stackPanel4.Spacing = 0.0;
                ((global::Avalonia.Layout.Layoutable)stackPanel4).VerticalAlignment = (global::Avalonia.Layout
                    .VerticalAlignment)2;
                global::Avalonia.Controls.StackPanel stackPanel15 = stackPanel4;
                global::Avalonia.Controls.StackPanel stackPanel16 = stackPanel4;
                global::Avalonia.StyledProperty<bool> isVisibleProperty2 =
                    global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxu(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider5 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding4 = compiledBindingExtension4.ProvideValue(
                    serviceProvider5);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)stackPanel16).Bind(
                    (global::Avalonia.AvaloniaProperty)isVisibleProperty2, (global::Avalonia.Data.BindingBase)compiledBinding4);
                global::Avalonia.Controls.Controls controls7 = ((global::Avalonia.Controls.Panel)stackPanel15).Children;
                // This is the first chip button. button2 through button10 are all aliases of it,
                // and button1 receives its EndInit.
                global::Avalonia.Controls.Button button1 = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button button2 = button1;
                ((global::System.ComponentModel.ISupportInitialize)button1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls7).Add(
                    (global::Avalonia.Controls.Control)button1);
                global::Avalonia.Controls.Button button3 = button2;
                global::Avalonia.Controls.Button button4 = button3;
                global::Avalonia.Controls.Button button5 = button4;
                context.PushParent(button5);
                global::Avalonia.Controls.Button button6 = button5;
                global::Avalonia.Controls.Button button7 = button5;
                ((global::Avalonia.StyledElement)button7).Classes.Add("chip-button");
                ((global::Avalonia.StyledElement)button7).Classes.Add("color-chip");
                global::Avalonia.Controls.Button button8 = button6;
                // This binding's target is DataContext, and its path step comes from zxw(). By
                // Avalonia's rule, a binding on DataContext resolves against the parent's
                // DataContext. This lets the button narrow its data to one object taken from the
                // parent's data.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension5 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxw(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider6 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    (global::Avalonia.StyledProperty<object>)global::Avalonia.StyledElement.DataContextProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding5 =
                    compiledBindingExtension5.ProvideValue(serviceProvider6);
                context.ProvideTargetProperty = null;
                // The binding prepared for the DataContext target is passed to abrt together with
                // the button.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.abrt(button8, compiledBinding5);
                global::Avalonia.Controls.Button button9 = button6;
                // TagId is a nullable Guid attached property. Its binding can therefore carry null
                // through to the attached property as well as a Guid value.
                global::Avalonia.AttachedProperty<global::System.Guid?> tagIdProperty =
                    global::Elvoro.AvaloniaUI.Interactivity.EditorNavigation.TagIdProperty;
                // The TagId path comes from zwe(), the same path the second chip uses. Because it
                // resolves against this button's own DataContext, the two chips differ only
                // through the objects their DataContext bindings supply.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension6 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zwe(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider7 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    global::Elvoro.AvaloniaUI.Interactivity.EditorNavigation.TagIdProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding6 =
                    compiledBindingExtension6.ProvideValue(serviceProvider7);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)button9).Bind(
                    (global::Avalonia.AvaloniaProperty)tagIdProperty, (global::Avalonia.Data.BindingBase)compiledBinding6);
                global::Avalonia.Controls.Button button10 = button6;
                // A CompiledBindingExtension with no path binds to the DataContext object itself.
                // Aimed at Content, it makes the button's content the same object its DataContext
                // binding yields.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension7 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                global::System.IServiceProvider serviceProvider8 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding7 =
                    compiledBindingExtension7.ProvideValue(serviceProvider8);
                context.ProvideTargetProperty = null;
                // The path-less binding for the Content target is passed to abru.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.abru(button10, compiledBinding7);
                // "ConsequenceSubjectChip" is looked up once, at this moment, through the current
                // parent stack, and the result becomes the ContentTemplate. Unlike the
                // DynamicResource on the icon, this value does not follow later resource changes.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticResourceExtension1 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        "ConsequenceSubjectChip");
                global::System.IServiceProvider serviceProvider9 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    global::Avalonia.Controls.ContentControl.ContentTemplateProperty;
                object obj4 = staticResourceExtension1.ProvideValue(serviceProvider9);
                context.ProvideTargetProperty = null;
                // absi receives the button and the template value that was resolved for the
                // ContentTemplate target.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.absi(button6, obj4);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)button1).EndInit();
                global::Avalonia.Controls.Controls controls8 = ((global::Avalonia.Controls.Panel)stackPanel15).Children;
                // The second chip repeats the first chip's steps exactly. The one difference is
                // its DataContext path, which comes from zxy() instead of zxw().
                global::Avalonia.Controls.Button button11 = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button button12 = button11;
                ((global::System.ComponentModel.ISupportInitialize)button11).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls8).Add(
                    (global::Avalonia.Controls.Control)button11);
                global::Avalonia.Controls.Button button13 = button12;
                // button5 now refers to the second chip. The first chip is already popped and
                // finished.
                button5 = button13;
                context.PushParent(button5);
                global::Avalonia.Controls.Button button14 = button5;
                global::Avalonia.Controls.Button button15 = button5;
                ((global::Avalonia.StyledElement)button15).Classes.Add("chip-button");
                ((global::Avalonia.StyledElement)button15).Classes.Add("color-chip");
                global::Avalonia.Controls.Button button16 = button14;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension8 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zxy(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider10 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    (global::Avalonia.StyledProperty<object>)global::Avalonia.StyledElement.DataContextProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding8 =
                    compiledBindingExtension8.ProvideValue(serviceProvider10);
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.abrt(button16, compiledBinding8);
                global::Avalonia.Controls.Button button17 = button14;
                global::Avalonia.AttachedProperty<global::System.Guid?> tagIdProperty2 =
                    global::Elvoro.AvaloniaUI.Interactivity.EditorNavigation.TagIdProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension9 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zwe(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider11 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    global::Elvoro.AvaloniaUI.Interactivity.EditorNavigation.TagIdProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding9 =
                    compiledBindingExtension9.ProvideValue(serviceProvider11);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)button17).Bind(
                    (global::Avalonia.AvaloniaProperty)tagIdProperty2,
                    (global::Avalonia.Data.BindingBase)compiledBinding9);
                global::Avalonia.Controls.Button button18 = button14;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension10 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                global::System.IServiceProvider serviceProvider12 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding10 =
                    compiledBindingExtension10.ProvideValue(serviceProvider12);
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.abru(button18, compiledBinding10);
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticResourceExtension2 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        "ConsequenceSubjectChip");
                global::System.IServiceProvider serviceProvider13 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty =
                    global::Avalonia.Controls.ContentControl.ContentTemplateProperty;
                object obj5 = staticResourceExtension2.ProvideValue(serviceProvider13);
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.absi(button14, obj5);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)button11).EndInit();
                // This closes the chip panel, after both buttons have finished their EndInit.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel12).EndInit();
                global::Avalonia.Controls.Controls controls9 = ((global::Avalonia.Controls.Panel)wrapPanel4).Children;
                // This ItemsControl is the second child of the WrapPanel, so the tag list follows
                // the chips in the same wrapping flow.
                global::Avalonia.Controls.ItemsControl itemsControl1 = new global::Avalonia.Controls.ItemsControl();
                global::Avalonia.Controls.ItemsControl itemsControl2 = itemsControl1;
                ((global::System.ComponentModel.ISupportInitialize)itemsControl1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls9).Add(
                    (global::Avalonia.Controls.Control)itemsControl1);
                global::Avalonia.Controls.ItemsControl itemsControl3 = itemsControl2;
                global::Avalonia.Controls.ItemsControl itemsControl4 = itemsControl3;
                context.PushParent(itemsControl4);
                global::Avalonia.Controls.ItemsControl itemsControl5 = itemsControl4;
                global::Avalonia.Controls.ItemsControl itemsControl6 = itemsControl4;
                // ItemsSource is bound to the path from zya(). One item visual is made per element
                // of the bound sequence.
                global::Avalonia.StyledProperty<global::System.Collections.IEnumerable?> itemsSourceProperty =
                    global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension11 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zya(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider14 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding11 =
                    compiledBindingExtension11.ProvideValue(serviceProvider14);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)itemsControl6).Bind(
                    (global::Avalonia.AvaloniaProperty)itemsSourceProperty,
                    (global::Avalonia.Data.BindingBase)compiledBinding11);
                // Vertical centering keeps the tag list on the same line as the chips when the two
                // have different heights.
                itemsControl4.VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment)2;
                global::Avalonia.Controls.ItemsControl itemsControl7 = itemsControl4;
                // The tag list has its own visibility binding, from zyc(). It can be hidden while
                // the chips remain shown.
                global::Avalonia.StyledProperty<bool> isVisibleProperty3 =
                    global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension12 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zyc(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider15 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding12 = compiledBindingExtension12.ProvideValue(
                    serviceProvider15);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)itemsControl7).Bind(
                    (global::Avalonia.AvaloniaProperty)isVisibleProperty3,
                    (global::Avalonia.Data.BindingBase)compiledBinding12);
                global::Avalonia.Controls.ItemsControl itemsControl8 = itemsControl4;
                // "HorizontalWrapItemsPanel" is resolved once, as a static resource. absb then
                // receives the result together with the ItemsControl, aimed at the ItemsPanel
                // target.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticResourceExtension3 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(
                        "HorizontalWrapItemsPanel");
                global::System.IServiceProvider serviceProvider16 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsPanelProperty;
                object obj6 = staticResourceExtension3.ProvideValue(serviceProvider16);
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.absb(itemsControl8, obj6);
                global::Avalonia.Controls.ItemsControl itemsControl9 = itemsControl4;
                // The DataTemplate is pushed as a parent while it is configured. That way, the
                // context captured for its content has the template in its parent chain.
                global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate1 =
                    new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate2 = dataTemplate1;
                context.PushParent(dataTemplate2);
                // DataType limits this template to items that are ISceneTagReadPresentation.
                dataTemplate2.DataType = typeof(ISceneTagReadPresentation);
                // The template content does not build anything now. It wraps the address of
                // Build_13 together with the current context, and Build_13 produces the item
                // visuals when the template is applied.
                dataTemplate2.Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers
                    .DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>(
                        (global::System.IntPtr)(void*)(delegate*<global::System.IServiceProvider,
                                object>)&Build_13,
                        (global::System.IServiceProvider)context);
                context.PopParent();
                // The ItemTemplate is assigned after the template is popped. By that point,
                // DataType and Content are both already set.
                itemsControl9.ItemTemplate = (global::Avalonia.Controls.Templates.IDataTemplate)dataTemplate1;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)itemsControl1).EndInit();
                // This closes the WrapPanel, after the chip panel and the tag list have both
                // finished.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)wrapPanel1).EndInit();
                global::Avalonia.Controls.Controls controls10 = ((global::Avalonia.Controls.Panel)grid5).Children;
                // This Border is the third grid child and becomes the badge in column 2.
                global::Avalonia.Controls.Border border4 = new global::Avalonia.Controls.Border();
                global::Avalonia.Controls.Border border5 = border4;
                ((global::System.ComponentModel.ISupportInitialize)border4).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls10).Add(
                    (global::Avalonia.Controls.Control)border4);
                global::Avalonia.Controls.Border border6 = border5;
                // border2 now names the badge. The root stays reachable through obj2 and obj3.
                border2 = border6;
                context.PushParent(border2);
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)border2, 2);
                global::Avalonia.Controls.Border border7 = border2;
                ((global::Avalonia.StyledElement)border7).Classes.Add("badge");
                global::Avalonia.Controls.Border border8 = border7;
                global::Avalonia.StyledProperty<bool> isVisibleProperty4 =
                    global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension13 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zye(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider17 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding13 = compiledBindingExtension13.ProvideValue(
                    serviceProvider17);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)border8).Bind(
                    (global::Avalonia.AvaloniaProperty)isVisibleProperty4,
                    (global::Avalonia.Data.BindingBase)compiledBinding13);
                global::Avalonia.Controls.Border border9 = border7;
                // The automation name reuses the zyg() path with the format "Scale {0}". For
                // example, if the bound value is 4, assistive technology reads "Scale 4".
                global::Avalonia.AttachedProperty<string?> nameProperty =
                    global::Avalonia.Automation.AutomationProperties.NameProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension14 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zyg(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                compiledBindingExtension14.StringFormat = "Scale {0}";
                global::System.IServiceProvider serviceProvider18 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding14 =
                    compiledBindingExtension14.ProvideValue(serviceProvider18);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)border9).Bind(
                    (global::Avalonia.AvaloniaProperty)nameProperty,
                    (global::Avalonia.Data.BindingBase)compiledBinding14);
                global::Avalonia.Controls.Border border10 = border7;
                // This TextBlock is the badge's single Child. Assigning it to textBlock1 reuses
                // that variable; the header TextBlock it named before was already finished.
                global::Avalonia.Controls.TextBlock textBlock7 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock8 = textBlock7;
                ((global::System.ComponentModel.ISupportInitialize)textBlock7).BeginInit();
                ((global::Avalonia.Controls.Decorator)border10).Child = (global::Avalonia.Controls.Control)textBlock7;
                global::Avalonia.Controls.TextBlock textBlock9 = textBlock8;
                textBlock1 = textBlock9;
                context.PushParent(textBlock1);
                global::Avalonia.Controls.TextBlock textBlock10 = textBlock1;
                global::Avalonia.StyledProperty<string> textProperty2 =
                    global::Avalonia.Controls.TextBlock.TextProperty;
                // The visible text uses the same zyg() path but has no StringFormat. A value of 4
                // therefore shows as "4", while the automation name says "Scale 4".
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension15 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zyg(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider19 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding15 =
                    compiledBindingExtension15.ProvideValue(serviceProvider19);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)textBlock10).Bind(
                    (global::Avalonia.AvaloniaProperty)textProperty2,
                    (global::Avalonia.Data.BindingBase)compiledBinding15);
                // These pops close the badge TextBlock, then the badge Border, then the Grid. Each
                // element's EndInit follows its own pop.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)border4).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)grid4).EndInit();
                // stackPanel5 still refers to the outer vertical panel. Because of that, this
                // TextBlock is placed below the grid row and not inside any of the reused panels.
                global::Avalonia.Controls.Controls controls11 = ((global::Avalonia.Controls.Panel)stackPanel5).Children;
                global::Avalonia.Controls.TextBlock textBlock11 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock12 = textBlock11;
                ((global::System.ComponentModel.ISupportInitialize)textBlock11).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls11).Add(
                    (global::Avalonia.Controls.Control)textBlock11);
                global::Avalonia.Controls.TextBlock textBlock13 = textBlock12;
                textBlock1 = textBlock13;
                context.PushParent(textBlock1);
                global::Avalonia.Controls.TextBlock textBlock14 = textBlock1;
                global::Avalonia.Controls.TextBlock textBlock15 = textBlock1;
                global::Avalonia.StyledProperty<string> textProperty3 =
                    global::Avalonia.Controls.TextBlock.TextProperty;
                // The body text is bound to the path from zyi().
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension16 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zyi(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider20 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding16 =
                    compiledBindingExtension16.ProvideValue(serviceProvider20);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)textBlock15).Bind(
                    (global::Avalonia.AvaloniaProperty)textProperty3,
                    (global::Avalonia.Data.BindingBase)compiledBinding16);
                ((global::Avalonia.StyledElement)textBlock14).Classes.Add("body-primary");
                ((global::Avalonia.Layout.Layoutable)textBlock14).Margin = new global::Avalonia.Thickness(21.0, 0.0,
                    0.0, 0.0);
                global::Avalonia.Controls.TextBlock textBlock16 = textBlock14;
                // The body text has its own visibility binding, from zyk(). When it is hidden,
                // only the grid row remains.
                global::Avalonia.StyledProperty<bool> isVisibleProperty5 =
                    global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension17 =
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                        new global::Avalonia.Data.CompiledBindingPathBuilder().Property(
                                global::CompiledAvaloniaXaml.XamlIlHelpers.zyk(),
                                new global::System.Func<global::System.WeakReference<object>,
                                        global::Avalonia.Data.Core.IPropertyInfo,
                                        global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(
                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory
                                        .CreateInpcPropertyAccessor))
                            .Build());
                global::System.IServiceProvider serviceProvider21 = (global::System.IServiceProvider)context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding compiledBinding17 = compiledBindingExtension17.ProvideValue(
                    serviceProvider21);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)textBlock16).Bind(
                    (global::Avalonia.AvaloniaProperty)isVisibleProperty5,
                    (global::Avalonia.Data.BindingBase)compiledBinding17);
                // TextWrapping 1 is Wrap, so long body text breaks across lines instead of running
                // past the card's width.
                textBlock14.TextWrapping = (global::Avalonia.Media.TextWrapping)1;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock11).EndInit();
                // stackPanel3 is the outer panel. Its EndInit comes only after both of its
                // children, the grid and the body text, are complete.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel3).EndInit();
                // This final pop empties the parent stack. The root's EndInit comes last of all,
                // after every descendant has finished.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)obj3).EndInit();
                // The caller receives the root Border, with every binding, class and resource
                // already applied to the tree.
                return obj2;
            }
        }
    }
}
