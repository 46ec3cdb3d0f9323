/*
 * Creates three small control trees for templates: a horizontal panel with 4-unit spacing, a
 * vertically centred label bound to FixButtonLabel, and a row pairing a 16 by 16 icon bound to
 * TypeIcon with a trimmed name bound to TypeName. Each method ignores its service provider and
 * returns a new control on every call. The bindings resolve against whatever data context the host
 * supplies.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
        private sealed partial class XamlClosure_20
        {
            internal static object Build_26(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority lets a local value set on the panel later take precedence over
                // these defaults.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            internal static object Build_27(IServiceProvider serviceProvider)
            {
                var label = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.Bind(TextBlock.TextProperty, new Binding("FixButtonLabel"));
                return label;
            }

            internal static object Build_28(IServiceProvider serviceProvider)
            {
                // These initializer values are set at local priority, unlike the panel built
                // above.
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d
                };

                var icon = new PhosphorIcon
                {
                    Width = 16d,
                    Height = 16d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon.Bind(PhosphorIcon.IconProperty, new Binding("TypeIcon"));
                panel.Children.Add(icon);

                // Character ellipsis trimming shortens long type names instead of letting them
                // overflow the row.
                var name = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                name.Bind(TextBlock.TextProperty, new Binding("TypeName"));
                panel.Children.Add(name);

                return panel;
            }
        }
    }
}
