/*
 * Builds the banner's visual tree in code instead of markup. BannerTemplate produces a bordered
 * card that holds two alternative layouts in the same grid cell. The profile layout shows when a
 * profile image is present, and the compact icon layout shows otherwise. Every inner element reads
 * the banner's own styled properties through template bindings. The helpers at the bottom apply
 * literal values and theme brushes at template priority rather than as local values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Shared.Controls
{

    public partial class TagIdentityBanner : UserControl
    {

        /// <summary>
        /// InitializeComponent loads the control's XAML; the card itself comes from BannerTemplate
        /// once that template is applied.
        /// </summary>
        public TagIdentityBanner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The factory ignores both of its arguments and builds a fresh tree each time it runs, so
        /// no two banners share element instances.
        /// </summary>
        public static FuncControlTemplate<TagIdentityBanner> BannerTemplate { get; } =
            new FuncControlTemplate<TagIdentityBanner>((_, _) => BuildBannerTemplate());

        /// <summary>
        /// Both layouts are added to one single-cell grid and overlap there. Their IsVisible
        /// bindings use HasProfileImage and its negation, so for a given value only one of them is
        /// shown. The border draws a 1 px stroke along the bottom edge only.
        /// </summary>
        private static Control BuildBannerTemplate()
        {
            var border = new Border();
            border.Classes.Add("card");
            SetTemplateValue(border, Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            BindResource(border, Border.BackgroundProperty, "ApplicationPageBackgroundThemeBrush");
            BindResource(border, Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

            var root = new Grid();
            border.Child = root;
            root.Children.Add(BuildProfileLayout());
            root.Children.Add(BuildIconLayout());
            return border;
        }

        private static Grid BuildProfileLayout()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            SetTemplateValue(grid, Grid.ColumnSpacingProperty, 12d);
            // This layout is visible only while the owner's HasProfileImage is true;
            // BuildIconLayout binds the opposite.
            BindToOwner(grid, Visual.IsVisibleProperty, HasProfileImageProperty);

            var art = new TagIdentityArt();
            SetTemplateValue(art, Grid.ColumnProperty, 0);
            // The art is forced into profile mode here, so it receives the profile inputs as well
            // as the icon inputs bound below.
            SetTemplateValue(art, TagIdentityArt.HasProfileImageProperty, true);
            SetTemplateValue(art, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top);
            BindToOwner(art, TagIdentityArt.ColorHexProperty, ColorHexProperty);
            BindToOwner(art, TagIdentityArt.ProfileImageProperty, ProfileImageProperty);
            BindToOwner(art, TagIdentityArt.ProfileGlyphProperty, ProfileGlyphProperty);
            BindToOwner(art, TagIdentityArt.ProfileWeightProperty, ProfileWeightProperty);
            // The color hex string passes through HexBrush before it reaches the brush property.
            BindToOwner(art, TagIdentityArt.ProfileGlyphBrushProperty, ProfileColorHexProperty, HexBrush);
            BindToOwner(art, TagIdentityArt.IconImageProperty, IconImageProperty);
            BindToOwner(art, TagIdentityArt.IconGlyphProperty, IconGlyphProperty);
            BindToOwner(art, TagIdentityArt.IconWeightProperty, IconWeightProperty);
            BindToOwner(art, TagIdentityArt.GlyphBrushProperty, IconColorHexProperty, HexBrush);
            BindToOwner(art, ToolTip.TipProperty, TypeNameProperty);
            grid.Children.Add(art);

            var text = new StackPanel();
            SetTemplateValue(text, Grid.ColumnProperty, 1);
            SetTemplateValue(text, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            SetTemplateValue(text, StackPanel.SpacingProperty, 2d);
            text.Children.Add(CreateNameText());

            var typeRow = new StackPanel();
            SetTemplateValue(typeRow, StackPanel.OrientationProperty, Orientation.Horizontal);
            SetTemplateValue(typeRow, StackPanel.SpacingProperty, 6d);
            // Hiding this row when ShowTypeName is false removes the swatch and the type name
            // together.
            BindToOwner(typeRow, Visual.IsVisibleProperty, ShowTypeNameProperty);

            var swatch = new ColorSwatch();
            SetTemplateValue(swatch, ColorSwatch.SizeProperty, 9d);
            // A radius of 4.5 is half the 9 size set above, so a 9 by 9 swatch renders as a round
            // dot.
            SetTemplateValue(swatch, TemplatedControl.CornerRadiusProperty, new CornerRadius(4.5));
            SetTemplateValue(swatch, ColorSwatch.OutlinedProperty, false);
            BindToOwner(swatch, ColorSwatch.ColorHexProperty, ColorHexProperty);
            SetTemplateValue(swatch, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            typeRow.Children.Add(swatch);
            typeRow.Children.Add(CreateTypeText());
            text.Children.Add(typeRow);

            text.Children.Add(CreatePovText());
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// This is the compact variant, with tighter spacing. The art is vertically centred and
        /// gets only the icon inputs, and the type name appears without a swatch.
        /// </summary>
        private static Grid BuildIconLayout()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            SetTemplateValue(grid, Grid.ColumnSpacingProperty, 8d);
            // BoolConverters.Not inverts the flag so this layout appears exactly when the profile
            // layout hides.
            BindToOwner(grid, Visual.IsVisibleProperty, HasProfileImageProperty, BoolConverters.Not);

            var art = new TagIdentityArt();
            SetTemplateValue(art, Grid.ColumnProperty, 0);
            SetTemplateValue(art, TagIdentityArt.HasProfileImageProperty, false);
            SetTemplateValue(art, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            BindToOwner(art, TagIdentityArt.ColorHexProperty, ColorHexProperty);
            BindToOwner(art, TagIdentityArt.IconImageProperty, IconImageProperty);
            BindToOwner(art, TagIdentityArt.IconGlyphProperty, IconGlyphProperty);
            BindToOwner(art, TagIdentityArt.IconWeightProperty, IconWeightProperty);
            BindToOwner(art, TagIdentityArt.GlyphBrushProperty, IconColorHexProperty, HexBrush);
            BindToOwner(art, ToolTip.TipProperty, TypeNameProperty);
            grid.Children.Add(art);

            var text = new StackPanel();
            SetTemplateValue(text, Grid.ColumnProperty, 1);
            SetTemplateValue(text, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            SetTemplateValue(text, StackPanel.SpacingProperty, 1d);
            text.Children.Add(CreateNameText());

            // Here visibility is bound on the type text itself, because there is no wrapping row
            // as in the profile layout.
            var typeText = CreateTypeText();
            BindToOwner(typeText, Visual.IsVisibleProperty, ShowTypeNameProperty);
            text.Children.Add(typeText);

            text.Children.Add(CreatePovText());
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// Each layout calls this separately and gets its own TextBlock, since an Avalonia control
        /// can have only one parent.
        /// </summary>
        private static TextBlock CreateNameText()
        {
            var name = new TextBlock();
            BindToOwner(name, TextBlock.TextProperty, TagNameProperty);
            name.Classes.Add("header-page");
            SetTemplateValue(name, TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            BindToOwner(name, Visual.IsVisibleProperty, ShowNameProperty);
            return name;
        }

        private static TextBlock CreateTypeText()
        {
            var typeName = new TextBlock();
            BindToOwner(typeName, TextBlock.TextProperty, TypeNameProperty);
            typeName.Classes.Add("header-group");
            // Template priority outranks plain style setters, so any margin from the header-group
            // class is overridden by zero.
            SetTemplateValue(typeName, Layoutable.MarginProperty, new Thickness(0));
            return typeName;
        }

        private static TextBlock CreatePovText()
        {
            var pov = new TextBlock();
            // The label text is fixed; only its visibility depends on the owner, through
            // IsPovCharacter.
            SetTemplateValue(pov, TextBlock.TextProperty, "POV character");
            SetTemplateValue(pov, TextBlock.FontSizeProperty, 11d);
            SetTemplateValue(pov, TextBlock.FontWeightProperty, FontWeight.SemiBold);
            BindResource(pov, TextBlock.ForegroundProperty, "SystemAccentColorBrush");
            BindToOwner(pov, Visual.IsVisibleProperty, IsPovCharacterProperty);
            return pov;
        }

        /// <summary>
        /// The generic T ties the value's type to the property's type at compile time.
        /// </summary>
        private static void SetTemplateValue<T>(AvaloniaObject target, StyledProperty<T> property, T value)
        {
            target.SetValue(property, value, BindingPriority.Template);
        }

        private static void BindResource(StyledElement target, StyledProperty<IBrush?> property, string key)
        {
            // GetResourceObservable follows the key, so the brush updates when the resource
            // changes, for example on a theme switch.
            target.Bind(property, target.GetResourceObservable(key), BindingPriority.Template);
        }

        private static void BindToOwner(AvaloniaObject target, AvaloniaProperty targetProperty, AvaloniaProperty ownerProperty, IValueConverter? converter = null)
        {
            // ProvideValue turns the TemplateBinding into a binding usable from code. It resolves
            // against the templated parent, so it only takes effect once the tree is applied as
            // the banner's template. A null converter passes values through unchanged.
            target.Bind(targetProperty, new TemplateBinding(ownerProperty) { Converter = converter }.ProvideValue());
        }
    }
}
