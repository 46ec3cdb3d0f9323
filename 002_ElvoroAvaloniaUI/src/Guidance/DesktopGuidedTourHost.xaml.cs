/*
 * Provides the guided tour overlay control, whose markup is loaded by the constructor, plus a
 * helper that builds the step selection marker in code. The marker's text is bound to the tour
 * step counter and the current step title, so it updates from whatever data context it inherits.
 * BannerRow holds one fixed title, description and completion flag.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Guidance
{
    /// <summary>The floating tour instructions overlay together with the
    /// selection marker that tracks the current step.</summary>
    public sealed partial class DesktopGuidedTourHost : UserControl
    {
        /// <summary>
        /// Immutable row data whose values are set once by the constructor.
        /// </summary>
        private sealed class BannerRow
        {
            public string Title { get; }
            public string Description { get; }
            public bool IsCompleted { get; }
            public BannerRow(string title, string description, bool isCompleted)
            {
                Title = title;
                Description = description;
                IsCompleted = isCompleted;
            }
        }

        public DesktopGuidedTourHost()
        {
            // Loads the paired XAML markup for this control.
            InitializeComponent();
        }

        /// <summary>Builds the selection marker: a dot followed by the step
        /// progress line and the wrapping step title.</summary>
        private static Control BuildSelectionMarker()
        {
            // With no row or column definitions, every child shares one cell, so the caption is
            // drawn over the dot.
            var root = new Grid();

            var dot = new Ellipse();
            dot.Classes.Add("guide-selection-dot");
            root.Children.Add(dot);

            var caption = new StackPanel
            {
                Margin = new Thickness(4, 3, 4, 3)
            };
            root.Children.Add(caption);

            var meta = new TextBlock();
            meta.Classes.Add("guide-meta");
            // Both relative binding paths resolve against the DataContext the marker inherits once
            // placed in the visual tree.
            meta.Bind(TextBlock.TextProperty, new Binding("ActiveTour.StepCounter"));
            caption.Children.Add(meta);

            var title = new TextBlock();
            title.Classes.Add("row-title");
            title.Bind(TextBlock.TextProperty, new Binding("CurrentStep.Title"));
            // Lets long step titles break across lines within the width the layout gives.
            title.TextWrapping = TextWrapping.Wrap;
            caption.Children.Add(title);

            return root;
        }
    }
}
