/*
 * Code-behind for a user control that, when the control joins the visual tree, limits the first
 * column of its grid to a width taken from a resource.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage
{
    public partial class DetailsView : UserControl
    {
        public DetailsView()
        {
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // The lookup runs on attach so that resources from parent controls can be found; if
            // the key is missing or its value isn't a double, the column keeps its markup width.
            if (this.TryFindResource("AnalyticsReadColumnWidth", out var widthResource)
                && widthResource is double width)
            {
                // This needs PageGrid to define at least one column.
                PageGrid.ColumnDefinitions[0].MaxWidth = width;
            }
        }
    }
}
