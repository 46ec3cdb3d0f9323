/*
 * Builds the card that shows one coverage detail: a Border styled as "card" holding a three-column
 * grid with a bound icon on the left, a text stack in the middle, and an "Open view" button on the
 * right. The middle stack holds title, meta and body text, a wrapping list of follow-up links and
 * an add button, each bound to view-model properties. Every element follows the same sequence:
 * BeginInit, attach to its parent, PushParent while its bindings and resources are provided, then
 * PopParent and EndInit. A single context object is shared by the whole build, including the
 * follow-up item template, which calls Build_9 for each item.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

public partial class DetailsView : UserControl
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Returns the finished Border as object; every PushParent below is matched by a PopParent
        /// in reverse order, so the context's parent stack is back to its starting depth when the
        /// root is returned.
        /// </summary>
        public static unsafe object Build_8(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<DetailsView> context = CreateContext(serviceProvider);
            // The root is stored on the context before any child is built, so markup extensions
            // resolved further down can reach it.
            context.IntermediateRoot = new Border();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Border card = (Border)root;
            context.PushParent(card);
            card.Classes.Add("card");

            Grid grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            card.Child = grid;
            context.PushParent(grid);
            // The three columns hold the icon, the text stack and the open button. Example: a
            // 400-wide grid with a 20-wide icon and a 32-wide button loses 20 to the two 10-unit
            // gaps, leaving 328 for the star column.
            ColumnDefinitions columns = new ColumnDefinitions { Capacity = 3 };
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 10.0;

            PhosphorIcon icon = new PhosphorIcon();
            ((ISupportInitialize)icon).BeginInit();
            // The icon is added to the grid before its binding is provided, so the parent stack
            // already holds it while the binding is built.
            grid.Children.Add(icon);
            context.PushParent(icon);
            Grid.SetColumn(icon, 0);
            // The binding reads one view-model property through an INotifyPropertyChanged
            // accessor, so the icon changes when that property raises a change notification.
            CompiledBindingExtension iconExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // ProvideTargetProperty is set only for the ProvideValue call and cleared right after,
            // so the next extension never sees a stale target property; the same pattern repeats
            // for every binding below.
            context.ProvideTargetProperty = PhosphorIcon.IconProperty;
            CompiledBinding iconBinding = iconExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            icon.Bind(PhosphorIcon.IconProperty, iconBinding);
            // Top alignment with a 2-unit top margin keeps the icon at the top of the row rather
            // than centred when wrapped text makes the middle column taller.
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            context.PopParent();
            ((ISupportInitialize)icon).EndInit();

            // The middle column stacks its children with 3 units between each pair.
            StackPanel details = new StackPanel();
            ((ISupportInitialize)details).BeginInit();
            grid.Children.Add(details);
            context.PushParent(details);
            Grid.SetColumn(details, 1);
            details.Spacing = 3.0;

            TextBlock title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            details.Children.Add(title);
            context.PushParent(title);
            CompiledBindingExtension titleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding titleBinding = titleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.TextProperty, titleBinding);
            // Title and meta share the "coverage-important" class; the body text below does not
            // get it.
            title.Classes.Add("header-section");
            title.Classes.Add("coverage-important");
            title.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            TextBlock meta = new TextBlock();
            ((ISupportInitialize)meta).BeginInit();
            details.Children.Add(meta);
            context.PushParent(meta);
            CompiledBindingExtension metaExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding metaBinding = metaExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            meta.Bind(TextBlock.TextProperty, metaBinding);
            meta.Classes.Add("meta");
            meta.Classes.Add("coverage-important");
            meta.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)meta).EndInit();

            // All three text blocks wrap, so long text grows the card's height instead of being
            // clipped horizontally.
            TextBlock body = new TextBlock();
            ((ISupportInitialize)body).BeginInit();
            details.Children.Add(body);
            context.PushParent(body);
            CompiledBindingExtension bodyExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding bodyBinding = bodyExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            body.Bind(TextBlock.TextProperty, bodyBinding);
            body.Classes.Add("body");
            body.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)body).EndInit();

            // Whether the follow-up list shows comes from its own IsVisible binding, not from its
            // item count, so it can be visible with no items or hidden with some.
            ItemsControl followUps = new ItemsControl();
            ((ISupportInitialize)followUps).BeginInit();
            details.Children.Add(followUps);
            context.PushParent(followUps);
            CompiledBindingExtension itemsExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ust(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ItemsControl.ItemsSourceProperty;
            CompiledBinding itemsBinding = itemsExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            followUps.Bind(ItemsControl.ItemsSourceProperty, itemsBinding);
            CompiledBindingExtension followUpsVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding followUpsVisibleBinding = followUpsVisibleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            followUps.Bind(Visual.IsVisibleProperty, followUpsVisibleBinding);
            followUps.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            // A StaticResource is resolved once, here at build time, by its key; the value is
            // typed as object, so it is applied through a setter helper rather than a typed
            // property assignment.
            StaticResourceExtension itemsPanelResource = new StaticResourceExtension("HorizontalWrapItemsPanel");
            context.ProvideTargetProperty = ItemsControl.ItemsPanelProperty;
            object itemsPanel = itemsPanelResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.absb(followUps, itemsPanel);
            // Each follow-up item is an ExploreFollowUpVm; the template's content is a deferred
            // factory pointing at Build_9, so the link button for an item is built only when the
            // template is applied, reusing this context.
            DataTemplate followUpTemplate = new DataTemplate();
            context.PushParent(followUpTemplate);
            followUpTemplate.DataType = typeof(ExploreFollowUpVm);
            // The function pointer requires Build_9 to keep the exact signature taking an
            // IServiceProvider and returning object.
            followUpTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_9), context);
            context.PopParent();
            followUps.ItemTemplate = followUpTemplate;
            context.PopParent();
            ((ISupportInitialize)followUps).EndInit();

            // The add button binds its content, command and visibility separately, so its label,
            // action and presence all come from the view model.
            Button addButton = new Button();
            ((ISupportInitialize)addButton).BeginInit();
            details.Children.Add(addButton);
            context.PushParent(addButton);
            addButton.Classes.Add("ghost-add");
            CompiledBindingExtension addContentExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.utb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ContentControl.ContentProperty;
            CompiledBinding addContentBinding = addContentExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.abru(addButton, addContentBinding);
            CompiledBindingExtension addCommandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.utd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding addCommandBinding = addCommandExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            addButton.Bind(Button.CommandProperty, addCommandBinding);
            CompiledBindingExtension addVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.utf(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding addVisibleBinding = addVisibleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            addButton.Bind(Visual.IsVisibleProperty, addVisibleBinding);
            context.PopParent();
            ((ISupportInitialize)addButton).EndInit();
            // This PopParent closes the text stack after the add button, its last child, has been
            // finished.
            context.PopParent();
            ((ISupportInitialize)details).EndInit();

            // Column 2 is an Auto column, so this button takes only the width its icon needs.
            Button openButton = new Button();
            ((ISupportInitialize)openButton).BeginInit();
            grid.Children.Add(openButton);
            context.PushParent(openButton);
            Grid.SetColumn(openButton, 2);
            openButton.Classes.Add("row-action");
            CompiledBindingExtension openCommandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.uth(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding openCommandBinding = openCommandExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            openButton.Bind(Button.CommandProperty, openCommandBinding);
            openButton.VerticalAlignment = VerticalAlignment.Top;
            // The button's only content is an icon, so the tooltip and the automation name carry
            // the text "Open view" for hovering users and assistive tools.
            ToolTip.SetTip(openButton, "Open view");
            AutomationProperties.SetName(openButton, "Open view");

            PhosphorIcon openIcon = new PhosphorIcon();
            ((ISupportInitialize)openIcon).BeginInit();
            openButton.Content = openIcon;
            context.PushParent(openIcon);
            // Unlike the StaticResource above, a DynamicResource keeps tracking its key, so the
            // icon updates if the "IconOpenView" resource is replaced at runtime.
            DynamicResourceExtension openIconResource = new DynamicResourceExtension("IconOpenView");
            context.ProvideTargetProperty = PhosphorIcon.IconProperty;
            BindingBase openIconBinding = openIconResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            openIcon.Bind(PhosphorIcon.IconProperty, openIconBinding);
            context.PopParent();
            ((ISupportInitialize)openIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)openButton).EndInit();

            // Grid and root are closed in reverse order of opening, ending the parent stack where
            // it began.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Builds one link button per follow-up item; its bindings resolve against the item the
        /// template is applied to, not against the card's own data.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<DetailsView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Button link = (Button)root;
            context.PushParent(link);
            // The two classes give the link its navigation-row and title-link styling.
            link.Classes.Add("nav-row");
            link.Classes.Add("title-link");
            CompiledBindingExtension contentExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ContentControl.ContentProperty;
            CompiledBinding contentBinding = contentExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // Content is applied through the same setter helper as the card's add button.
            XamlDynamicSetters.abru(link, contentBinding);
            CompiledBindingExtension commandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.usz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding commandBinding = commandExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            link.Bind(Button.CommandProperty, commandBinding);
            // The 12-unit right margin spaces consecutive links in the wrapping panel; the last
            // link also carries it.
            link.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
