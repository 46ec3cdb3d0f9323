/*
 * Fills an existing Avalonia Styles collection in code. It first stores layout constants in the
 * collection's resources. It then appends styles in order: section expanders and their header
 * toggle buttons and carets, section list boxes and their items, editor cards and headers, and two
 * button classes. The local helpers BeginStyle and EndStyle share one context. BeginStyle pushes
 * each style on the context's parent stack so resource lookups made while its setters are filled
 * resolve from there. EndStyle pops it and appends it to the root, so every BeginStyle must be
 * closed before the next one opens. The root pushed at the start is popped only at the very end,
 * and then the name scope is completed.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace CompiledAvaloniaXaml {
    public partial class bdz {
        /// <summary>
        /// Works in place on rootObject, which gets its resources and styles added; nothing is
        /// returned. The method is unsafe only because the header template's builder is passed as a
        /// function pointer further down.
        /// </summary>
        public static unsafe void BuildSectionGrammar(System.IServiceProvider serviceProvider, Styles rootObject) {
            // The context wraps the caller's service provider together with a one-entry object
            // array and the document's base URI. It is the service provider handed to every markup
            // extension and to the deferred template builder below.
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { bkl.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/SectionGrammar.axaml");
            // Root and intermediate root are both the passed-in collection, so upward resource
            // lookups from the styles reach these resources.
            context.RootObject = rootObject;
            context.IntermediateRoot = rootObject;
            // Pushed first so the root stays at the bottom of the parent stack under every style
            // pushed later. It is popped only by the final PopParent.
            context.PushParent(rootObject);

            // Starts every selector chain from nothing (null previous selector). OfType matches
            // the exact control type, so a subclass of the given type is not matched.
            Selector Of(System.Type type) => Selectors.OfType(null, type);
            // The Template step means the ToggleButton is looked up inside each section expander's
            // template, not among its logical children. Each call builds a fresh chain, so
            // appending a pseudo-class to one result does not change other selectors.
            Selector SectionHeader() => Of(typeof(Expander)).Class("section").Template().OfType(typeof(ToggleButton)).Name("ExpanderHeader");
            // The state goes on the header before descending into the header's own template. For
            // example, SectionCaret(":checked") yields Expander.section /template/
            // ToggleButton#ExpanderHeader:checked /template/ PhosphorIcon#PartSectionCaret.
            Selector SectionCaret(string state) => SectionHeader().Class(state).Template().OfType(typeof(PhosphorIcon)).Name("PartSectionCaret");
            // Descendant rather than Child, so ListBoxItems at any depth below a section-list
            // ListBox match.
            Selector SectionListItem() => Of(typeof(ListBox)).Class("section-list").Descendant().OfType(typeof(ListBoxItem));
            Selector ButtonOf(string className) => Of(typeof(Button)).Class(className);
            // States must be applied to the owner before this call. For example,
            // PresenterOf(ButtonOf("row-action").Class(":pressed")) matches the named presenter
            // inside a pressed row-action button's template.
            Selector PresenterOf(Selector owner) => owner.Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter");
            // Builds a new brush instance on every call, so no two setters share one object.
            ImmutableSolidColorBrush Transparent() => new ImmutableSolidColorBrush(Colors.Transparent);
            // Resolves immediately against the context's current parent stack, so it is called
            // only after BeginStyle has pushed the style. Its keys are added to the resources
            // below before any style asks for them.
            object StaticResource(string key) => new StaticResourceExtension(key).ProvideValue(context);
            // Resolves later and follows changes to the key. None of the keys used with it are
            // added in this method, so they must come from resources reachable at runtime.
            object DynamicResource(string key) => new DynamicResourceExtension(key).ProvideValue(context);
            Style BeginStyle(Selector selector) {
                var created = new Style { Selector = selector };
                context.PushParent(created);
                return created;
            }
            // Pops before adding, so the parent stack is back at the root when the finished style,
            // with all its setters, enters the collection.
            void EndStyle(Style finished) {
                context.PopParent();
                rootObject.Add(finished);
            }

            // Resources
            var resources = rootObject.Resources;
            // Widths and spacings are stored as doubles, paddings as Thickness (left, top, right,
            // bottom) and one value as a GridLength, so each can be assigned directly to a
            // property of that type. For example, ChromeBandPadding gives 14 on each side and 6
            // above and below.
            resources.Add("SceneSectionLabelWidth", new GridLength(63, GridUnitType.Pixel));
            resources.Add("AnalyticsReadColumnWidth", 880d);
            resources.Add("ContentColumnMaxWidth", 920d);
            resources.Add("EditorSectionSpacing", 20d);
            resources.Add("EditorZoneSpacing", 28d);
            resources.Add("ChromeBandPadding", new Thickness(14, 6, 14, 6));
            resources.Add("ChromeRowPadding", new Thickness(10, 6, 10, 6));
            resources.Add("ChromeBandGap", 4d);

            Style style;

            // StackPanel.editor-section-stack
            style = BeginStyle(Of(typeof(StackPanel)).Class("editor-section-stack"));
            // Only EditorSectionSpacing and EditorZoneSpacing are read back in this method. Their
            // d suffix already gives them the double type that Spacing takes.
            style.Add(new Setter(StackPanel.SpacingProperty, StaticResource("EditorSectionSpacing")));
            EndStyle(style);

            // StackPanel.editor-zone-stack
            style = BeginStyle(Of(typeof(StackPanel)).Class("editor-zone-stack"));
            style.Add(new Setter(StackPanel.SpacingProperty, StaticResource("EditorZoneSpacing")));
            EndStyle(style);

            // Expander.section
            style = BeginStyle(Of(typeof(Expander)).Class("section"));
            // A section expander draws no chrome of its own: background, border, corners, padding
            // and minimum sizes are all cleared, and it stretches across its container.
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            style.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            style.Add(new Setter(Layoutable.MinWidthProperty, 0d));
            style.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            EndStyle(style);

            // Expander.section /template/ ToggleButton#ExpanderHeader
            style = BeginStyle(SectionHeader());
            // Two pixels above and below the header text, none at the sides.
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)));
            style.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            // Header text uses the secondary brush by default; the state styles below keep that
            // choice.
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("TextFillColorSecondaryBrush")));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));
            style.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            style.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // Replaces the header ToggleButton's whole template. The setter and then the template
            // are pushed so the template is built with both on the parent stack, and they are
            // popped in reverse order.
            var templateSetter = new Setter { Property = TemplatedControl.TemplateProperty };
            context.PushParent(templateSetter);
            var headerTemplate = new ControlTemplate();
            context.PushParent(headerTemplate);
            // The template's visual tree is not built here. The factory receives a pointer to a
            // static builder plus the context, and builds the tree when the template is applied.
            headerTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_79.Build_1, context);
            context.PopParent();
            // The template is assigned only after its content is set and it is popped, so the
            // setter holds a complete template.
            templateSetter.Value = headerTemplate;
            context.PopParent();
            style.Add(templateSetter);
            EndStyle(style);

            // Caret of a checked section header
            style = BeginStyle(SectionCaret(":checked"));
            style.Add(new Setter(PhosphorIcon.IconProperty, DynamicResource("IconCaretDown")));
            EndStyle(style);

            // Caret of a focused, hovered or pressed section header
            style = BeginStyle(Selectors.Or(
                SectionCaret(":focus"),
                SectionCaret(":pointerover"),
                SectionCaret(":pressed")));
            style.Add(new Setter(PhosphorIcon.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Section header interaction states
            style = BeginStyle(Selectors.Or(
                SectionHeader().Class(":focus"),
                SectionHeader().Class(":pointerover"),
                SectionHeader().Class(":pressed"),
                SectionHeader().Class(":checked"),
                SectionHeader().Class(":checked").Class(":pointerover"),
                SectionHeader().Class(":checked").Class(":pressed")));
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("TextFillColorSecondaryBrush")));
            EndStyle(style);

            // Disabled section header
            style = BeginStyle(Selectors.Or(
                SectionHeader().Class(":disabled"),
                SectionHeader().Class(":checked").Class(":disabled")));
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("TextFillColorDisabledBrush")));
            EndStyle(style);

            // GhostSection
            style = BeginStyle(Of(typeof(GhostSection)));
            style.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            EndStyle(style);

            // ListBox.section-list
            style = BeginStyle(Of(typeof(ListBox)).Class("section-list"));
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4, 0, 4)));
            EndStyle(style);

            // ListBox.section-list ListBoxItem
            style = BeginStyle(SectionListItem());
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            style.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
            style.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            style.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            EndStyle(style);

            // Content presenter of a section list item
            style = BeginStyle(PresenterOf(SectionListItem()));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)));
            style.Add(new Setter(Animatable.TransitionsProperty, null));
            EndStyle(style);

            // Selection indicator of a section list item
            style = BeginStyle(SectionListItem().Template().OfType(typeof(Avalonia.Controls.Shapes.Rectangle)).Name("SelectionIndicator"));
            style.Add(new Setter(Visual.IsVisibleProperty, false));
            EndStyle(style);

            // Focused or selected section list item
            style = BeginStyle(Selectors.Or(
                PresenterOf(SectionListItem().Class(":focus")),
                PresenterOf(SectionListItem().Class(":selected"))));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorSecondaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Hovered section list item
            style = BeginStyle(Selectors.Or(
                PresenterOf(SectionListItem().Class(":pointerover")),
                PresenterOf(SectionListItem().Class(":selected").Class(":pointerover"))));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorTertiaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Pressed section list item
            style = BeginStyle(Selectors.Or(
                PresenterOf(SectionListItem().Class(":pressed")),
                PresenterOf(SectionListItem().Class(":selected").Class(":pressed"))));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("ControlFillColorTertiaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Disabled section list item
            style = BeginStyle(Selectors.Or(
                PresenterOf(SectionListItem().Class(":disabled")),
                PresenterOf(SectionListItem().Class(":selected").Class(":disabled"))));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorDisabledBrush")));
            EndStyle(style);

            // Text inside an active section list item
            style = BeginStyle(Selectors.Or(
                SectionListItem().Class(":focus").Descendant().OfType(typeof(TextBlock)),
                SectionListItem().Class(":selected").Descendant().OfType(typeof(TextBlock)),
                SectionListItem().Class(":pointerover").Descendant().OfType(typeof(TextBlock)),
                SectionListItem().Class(":pressed").Descendant().OfType(typeof(TextBlock))));
            style.Add(new Setter(TextBlock.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Text inside a disabled section list item
            style = BeginStyle(Selectors.Or(
                SectionListItem().Class(":disabled").Descendant().OfType(typeof(TextBlock)),
                SectionListItem().Class(":selected").Class(":disabled").Descendant().OfType(typeof(TextBlock))));
            style.Add(new Setter(TextBlock.ForegroundProperty, DynamicResource("TextFillColorDisabledBrush")));
            EndStyle(style);

            // Border.section-editor-card
            style = BeginStyle(Of(typeof(Border)).Class("section-editor-card"));
            // Indents an editor card 16 pixels from the left and 6 from the top, with no right or
            // bottom margin.
            style.Add(new Setter(Layoutable.MarginProperty, new Thickness(16, 6, 0, 0)));
            EndStyle(style);

            // Grid.editor-header
            style = BeginStyle(Of(typeof(Grid)).Class("editor-header"));
            // Adds 8 pixels between the columns of an editor header grid.
            style.Add(new Setter(Grid.ColumnSpacingProperty, 8d));
            EndStyle(style);

            // Button.ghost-add
            style = BeginStyle(ButtonOf("ghost-add"));
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)));
            style.Add(new Setter(Layoutable.MinWidthProperty, 0d));
            style.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            style.Add(new Setter(TemplatedControl.FontSizeProperty, 11d));
            style.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            style.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
            style.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            EndStyle(style);

            // Content presenter of Button.ghost-add
            style = BeginStyle(PresenterOf(ButtonOf("ghost-add")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorTertiaryBrush")));
            EndStyle(style);

            // Focused or hovered Button.ghost-add
            style = BeginStyle(Selectors.Or(
                PresenterOf(ButtonOf("ghost-add").Class(":focus")),
                PresenterOf(ButtonOf("ghost-add").Class(":pointerover"))));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorSecondaryBrush")));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("AccentTextFillColorPrimaryBrush")));
            EndStyle(style);

            // Pressed Button.ghost-add
            style = BeginStyle(PresenterOf(ButtonOf("ghost-add").Class(":pressed")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorTertiaryBrush")));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Disabled Button.ghost-add
            style = BeginStyle(PresenterOf(ButtonOf("ghost-add").Class(":disabled")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorDisabledBrush")));
            EndStyle(style);

            // Button.ghost-add.section-header-action
            style = BeginStyle(ButtonOf("ghost-add").Class("section-header-action"));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)));
            style.Add(new Setter(TemplatedControl.FontSizeProperty, 11d));
            style.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            EndStyle(style);

            // Sets the same tertiary brush as the base ghost-add presenter style.
            style = BeginStyle(PresenterOf(ButtonOf("ghost-add").Class("section-header-action")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorTertiaryBrush")));
            EndStyle(style);

            // Button.ghost-add.icon-add-action
            style = BeginStyle(ButtonOf("ghost-add").Class("icon-add-action"));
            // Narrows the side padding from 4 to 2 for ghost-add buttons that also carry
            // icon-add-action.
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 1, 2, 1)));
            EndStyle(style);

            // Button.row-action
            style = BeginStyle(ButtonOf("row-action"));
            // Row buttons are compact, borderless and vertically centered, with primary text and a
            // hand cursor. Like ghost-add, their state colors are set on the presenter.
            style.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            style.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)));
            style.Add(new Setter(Layoutable.MinWidthProperty, 0d));
            style.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            style.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            EndStyle(style);

            // Content presenter of Button.row-action
            style = BeginStyle(PresenterOf(ButtonOf("row-action")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            style.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            style.Add(new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)));
            EndStyle(style);

            // Button.row-action.destructive-action
            style = BeginStyle(ButtonOf("row-action").Class("destructive-action"));
            style.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("ButtonDangerBrush")));
            EndStyle(style);

            style = BeginStyle(PresenterOf(ButtonOf("row-action").Class("destructive-action")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("ButtonDangerBrush")));
            EndStyle(style);

            // Focused Button.row-action
            style = BeginStyle(PresenterOf(ButtonOf("row-action").Class(":focus")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorSecondaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Hovered Button.row-action
            style = BeginStyle(PresenterOf(ButtonOf("row-action").Class(":pointerover")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("SubtleFillColorTertiaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Pressed Button.row-action
            style = BeginStyle(PresenterOf(ButtonOf("row-action").Class(":pressed")));
            style.Add(new Setter(ContentPresenter.BackgroundProperty, DynamicResource("ControlFillColorTertiaryBrush")));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorPrimaryBrush")));
            EndStyle(style);

            // Disabled Button.row-action
            style = BeginStyle(PresenterOf(ButtonOf("row-action").Class(":disabled")));
            // Disabled row buttons lose the fill and use the disabled text brush.
            style.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            style.Add(new Setter(ContentPresenter.ForegroundProperty, DynamicResource("TextFillColorDisabledBrush")));
            EndStyle(style);

            // Pops the root pushed at the start, leaving the parent stack balanced.
            context.PopParent();
            // Marks the name scope as finished once every style has been added.
            context.AvaloniaNameScope.Complete();
        }
    }
}
