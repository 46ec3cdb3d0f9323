using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaReviewSurfaceView : UserControl
{
    private sealed class BetaReviewSurfaceBuilder
    {
        public static object? BuildContent(global::System.IServiceProvider? serviceProvider)
        {
            var chip = new Border();
            chip.Classes.Add("chip");
            // The class is on only when HasScore is false, so the blank style and the hidden
            // meter and value always follow the same flag. Like the other bindings, this one has
            // no source and reads the inherited DataContext, which must be the view model.
            chip.BindClass(
                "metric-chip-blank",
                new Binding(nameof(BetaReviewMetricVm.HasScore)) { Converter = BoolConverters.Not },
                null!);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            chip.Child = row;

            var kicker = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            kicker.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewMetricVm.Name)));
            kicker.Classes.Add("chrome-meta");
            row.Children.Add(kicker);

            // The 0 to 1 range treats Fill as a fraction. A fill of 0.25 fills a
            // quarter of the 34-pixel bar, about 8.5 pixels.
            var meter = new ProgressBar
            {
                Width = 34,
                Minimum = 0,
                Maximum = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            meter.Classes.Add("meter");
            meter.Bind(Visual.IsVisibleProperty, new Binding(nameof(BetaReviewMetricVm.HasScore)));
            meter.Bind(ProgressBar.ValueProperty, new Binding(nameof(BetaReviewMetricVm.Fill)));
            row.Children.Add(meter);

            var insertion = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            insertion.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewMetricVm.ScoreText)));
            insertion.Bind(Visual.IsVisibleProperty, new Binding(nameof(BetaReviewMetricVm.HasScore)));
            row.Children.Add(insertion);

            return chip;
        }
    }
}
