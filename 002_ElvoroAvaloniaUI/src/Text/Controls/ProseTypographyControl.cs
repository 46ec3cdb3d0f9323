/*
 * Builds one horizontal row of child editors in the constructor and ties each child to a styled
 * property of this control through a binding whose source is the control itself. The values the
 * writer edits (font family, size, line spacing, indent, typewriter) are bound two-way, so a
 * change in a child is written back to the property, raises PropertyChanged and reaches any host
 * binding. Font size bounds, the recent list and the two visibility switches are bound one-way and
 * only flow into the children. Line spacing bounds are fixed constants rather than properties, so
 * a host cannot change them.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Text.Controls;

/// <summary>
/// The prose typography row shared by the draft chrome and the Word export options: font family
/// (with the recent families), font size within <see cref="MinimumFontSize"/> ..
/// <see cref="MaximumFontSize"/>, line spacing, and the optional first-line-indent and typewriter
/// switches. The edited values are two-way properties, so a host binds them or watches
/// <see cref="AvaloniaObject.PropertyChanged"/>.
/// </summary>
public class ProseTypographyControl : UserControl
{
    /// <summary>
    /// Fixed range and step for the line spacing box. They are cast to decimal where used because
    /// NumericUpDown keeps its limits and increment as decimals.
    /// </summary>
    private const double MinimumLineSpacing = 1.0;
    private const double MaximumLineSpacing = 3.0;
    private const double LineSpacingStep = 0.1;

    /// <summary>
    /// Defaults to an empty string. The default two-way mode lets a host binding declared without a
    /// mode still receive the family picked in the font picker.
    /// </summary>
    public static readonly StyledProperty<string?> SelectedFontFamilyProperty =
        AvaloniaProperty.Register<ProseTypographyControl, string?>(nameof(SelectedFontFamily), string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Only read by the font picker and never written back; it stays null unless a host sets it.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> RecentFontFamiliesProperty =
        AvaloniaProperty.Register<ProseTypographyControl, IEnumerable?>(nameof(RecentFontFamilies));

    /// <summary>
    /// The default of 16 lies inside the default 8..72 font size range, so the size box starts in
    /// range.
    /// </summary>
    public static readonly StyledProperty<double> TypographyFontSizeProperty =
        AvaloniaProperty.Register<ProseTypographyControl, double>(nameof(TypographyFontSize), 16,
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The default of 1.5 lies inside the fixed 1.0..3.0 spacing range.
    /// </summary>
    public static readonly StyledProperty<double> LineSpacingProperty =
        AvaloniaProperty.Register<ProseTypographyControl, double>(nameof(LineSpacing), 1.5,
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> FirstLineIndentProperty =
        AvaloniaProperty.Register<ProseTypographyControl, bool>(nameof(FirstLineIndent),
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> TypewriterEnabledProperty =
        AvaloniaProperty.Register<ProseTypographyControl, bool>(nameof(TypewriterEnabled),
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The font size bounds are only passed one-way to the size box, so a host can narrow or widen
    /// them per use.
    /// </summary>
    public static readonly StyledProperty<double> MinimumFontSizeProperty =
        AvaloniaProperty.Register<ProseTypographyControl, double>(nameof(MinimumFontSize), 8);

    public static readonly StyledProperty<double> MaximumFontSizeProperty =
        AvaloniaProperty.Register<ProseTypographyControl, double>(nameof(MaximumFontSize), 72);

    /// <summary>
    /// Both toggles are shown by default. Hiding one only binds its CheckBox's visibility, and the
    /// matching value property keeps whatever it holds.
    /// </summary>
    public static readonly StyledProperty<bool> ShowFirstLineIndentToggleProperty =
        AvaloniaProperty.Register<ProseTypographyControl, bool>(nameof(ShowFirstLineIndentToggle), true);

    public static readonly StyledProperty<bool> ShowTypewriterToggleProperty =
        AvaloniaProperty.Register<ProseTypographyControl, bool>(nameof(ShowTypewriterToggle), true);

    public ProseTypographyControl()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        // The picker edits SelectedFontFamily two-way and receives the recent families one-way. It
        // is the first child, so it sits at the left of the row.
        var fontPicker = new FontPickerControl { MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        fontPicker.Bind(FontPickerControl.SelectedFontFamilyProperty, FromSelf(SelectedFontFamilyProperty, BindingMode.TwoWay));
        fontPicker.Bind(FontPickerControl.RecentFontFamiliesProperty, FromSelf(RecentFontFamiliesProperty, BindingMode.OneWay));
        ToolTip.SetTip(fontPicker, "Font");
        row.Children.Add(fontPicker);

        var size = new NumericUpDown
        {
            Increment = 1,
            FormatString = "0",
            MinWidth = 96,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The bounds follow MinimumFontSize and MaximumFontSize, so a host changing them after
        // construction updates the live box.
        size.Bind(NumericUpDown.MinimumProperty, FromSelf(MinimumFontSizeProperty, BindingMode.OneWay));
        size.Bind(NumericUpDown.MaximumProperty, FromSelf(MaximumFontSizeProperty, BindingMode.OneWay));
        size.Bind(NumericUpDown.ValueProperty, FromSelf(TypographyFontSizeProperty, BindingMode.TwoWay));
        ToolTip.SetTip(size, "Font size");
        row.Children.Add(size);

        // Spacing takes its limits from the constants, not from bindings. Steps of 0.1 shown with
        // one decimal go, for example, 1.5 to 1.6.
        var spacing = new NumericUpDown
        {
            Minimum = (decimal)MinimumLineSpacing,
            Maximum = (decimal)MaximumLineSpacing,
            Increment = (decimal)LineSpacingStep,
            FormatString = "0.0",
            MinWidth = 96,
            VerticalAlignment = VerticalAlignment.Center
        };
        spacing.Bind(NumericUpDown.ValueProperty, FromSelf(LineSpacingProperty, BindingMode.TwoWay));
        ToolTip.SetTip(spacing, "Line spacing");
        row.Children.Add(spacing);

        var indent = new CheckBox { Content = "First-line indent", VerticalAlignment = VerticalAlignment.Center };
        indent.Bind(CheckBox.IsCheckedProperty, FromSelf(FirstLineIndentProperty, BindingMode.TwoWay));
        // Visibility tracks ShowFirstLineIndentToggle. A hidden box still keeps its two-way
        // binding to FirstLineIndent.
        indent.Bind(IsVisibleProperty, FromSelf(ShowFirstLineIndentToggleProperty, BindingMode.OneWay));
        row.Children.Add(indent);

        var typewriter = new CheckBox { Content = "Typewriter scrolling", VerticalAlignment = VerticalAlignment.Center };
        typewriter.Bind(CheckBox.IsCheckedProperty, FromSelf(TypewriterEnabledProperty, BindingMode.TwoWay));
        // Visibility tracks ShowTypewriterToggle in the same way as the indent box.
        typewriter.Bind(IsVisibleProperty, FromSelf(ShowTypewriterToggleProperty, BindingMode.OneWay));
        row.Children.Add(typewriter);

        // The row is the control's only content. The children are created once and only their
        // bindings change afterwards.
        Content = row;
    }

    public string? SelectedFontFamily
    {
        get => GetValue(SelectedFontFamilyProperty);
        set => SetValue(SelectedFontFamilyProperty, value);
    }

    public IEnumerable? RecentFontFamilies
    {
        get => GetValue(RecentFontFamiliesProperty);
        set => SetValue(RecentFontFamiliesProperty, value);
    }

    public double TypographyFontSize
    {
        get => GetValue(TypographyFontSizeProperty);
        set => SetValue(TypographyFontSizeProperty, value);
    }

    public double LineSpacing
    {
        get => GetValue(LineSpacingProperty);
        set => SetValue(LineSpacingProperty, value);
    }

    public bool FirstLineIndent
    {
        get => GetValue(FirstLineIndentProperty);
        set => SetValue(FirstLineIndentProperty, value);
    }

    public bool TypewriterEnabled
    {
        get => GetValue(TypewriterEnabledProperty);
        set => SetValue(TypewriterEnabledProperty, value);
    }

    public double MinimumFontSize
    {
        get => GetValue(MinimumFontSizeProperty);
        set => SetValue(MinimumFontSizeProperty, value);
    }

    public double MaximumFontSize
    {
        get => GetValue(MaximumFontSizeProperty);
        set => SetValue(MaximumFontSizeProperty, value);
    }

    public bool ShowFirstLineIndentToggle
    {
        get => GetValue(ShowFirstLineIndentToggleProperty);
        set => SetValue(ShowFirstLineIndentToggleProperty, value);
    }

    public bool ShowTypewriterToggle
    {
        get => GetValue(ShowTypewriterToggleProperty);
        set => SetValue(ShowTypewriterToggleProperty, value);
    }

    /// <summary>
    /// Binds by the property's registered name with this control as source. Because the names come
    /// from nameof, the path resolves to the matching CLR wrapper. A two-way binding therefore
    /// writes the child's new value into this control's property.
    /// </summary>
    private Binding FromSelf(AvaloniaProperty property, BindingMode mode) =>
        new(property.Name) { Source = this, Mode = mode };
}
