using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Settings;

public partial class GraphSliderRow : UserControl {

	public static readonly StyledProperty<string> HeadingProperty =
		AvaloniaProperty.Register<GraphSliderRow, string>(nameof(Heading));

	public static readonly StyledProperty<string> DescriptionProperty =
		AvaloniaProperty.Register<GraphSliderRow, string>(nameof(Description));

	public static readonly StyledProperty<double> MinimumProperty =
		AvaloniaProperty.Register<GraphSliderRow, double>(nameof(Minimum));

	public static readonly StyledProperty<double> MaximumProperty =
		AvaloniaProperty.Register<GraphSliderRow, double>(nameof(Maximum));

	public static readonly StyledProperty<double> ValueProperty =
		AvaloniaProperty.Register<GraphSliderRow, double>(nameof(Value), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<double> TickFrequencyProperty =
		AvaloniaProperty.Register<GraphSliderRow, double>(nameof(TickFrequency), defaultValue: 1.0);

	public static readonly StyledProperty<string> ValueDisplayProperty =
		AvaloniaProperty.Register<GraphSliderRow, string>(nameof(ValueDisplay));

	public static readonly StyledProperty<Thickness> HeadingMarginProperty =
		AvaloniaProperty.Register<GraphSliderRow, Thickness>(nameof(HeadingMargin), new Thickness(0, 8, 0, 0));

	public GraphSliderRow() {
		this.InitializeComponent(true);
	}

	public string Heading {
		get => GetValue(HeadingProperty);
		set => SetValue(HeadingProperty, value);
	}

	public string Description {
		get => GetValue(DescriptionProperty);
		set => SetValue(DescriptionProperty, value);
	}

	public double Minimum {
		get => GetValue(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	public double Maximum {
		get => GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	public double Value {
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public double TickFrequency {
		get => GetValue(TickFrequencyProperty);
		set => SetValue(TickFrequencyProperty, value);
	}

	public string ValueDisplay {
		get => GetValue(ValueDisplayProperty);
		set => SetValue(ValueDisplayProperty, value);
	}

	/// <summary>Vertical space above the heading text; defaults to 8.</summary>
	public Thickness HeadingMargin {
		get => GetValue(HeadingMarginProperty);
		set => SetValue(HeadingMarginProperty, value);
	}
}
