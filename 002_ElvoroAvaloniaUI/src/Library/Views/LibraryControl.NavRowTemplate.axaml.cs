using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.License.Contracts;

namespace Elvoro.AvaloniaUI.Library.Views
{
    /// <summary>
    /// The Library section — a navigation tree of TLBs and their nested scopes.
    /// </summary>
    public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
    {
        /// <summary>
        /// Builds one row of the navigation tree: an icon or image, an optional node
        /// colour swatch and the row title with its inline rename slot.
        /// </summary>
        private static Control BuildNavRowTemplate()
        {
            // The background is fully transparent rather than null so the whole row, including
            // empty space past the title, is hit-testable for clicks, tooltips and drops.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            };
            // The row gets its own name scope so each generated row can register "NodeColorSwatch"
            // without clashing with other rows or the host control.
            var nameScope = new NameScope();
            NameScope.SetNameScope(row, nameScope);

            row.Classes.Add("nav-row");
            row.BindClass("selected", new Binding("IsSelectedInNavigator"), null);
            DragDrop.SetAllowDrop(row, true);
            row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            // Icon column: either a Phosphor glyph or an image asset.
            var iconHost = new Panel { Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(iconHost, 0);

            var icon = new PhosphorIcon();
            icon.Bind(PhosphorIcon.IconProperty, new Binding("Icon"));
            icon.Bind(PhosphorIcon.WeightProperty, new Binding("IconWeight"));
            icon.BindClass("authored-icon", new Binding("HasAuthoredIcon"), null);
            icon.BindClass("color-icon", new Binding("UseColorIcon"), null);
            // Icon and image are stacked in one panel with opposite visibility bindings, so
            // exactly one of them shows for a given HasIconImage value.
            icon.Bind(Visual.IsVisibleProperty, new Binding("!HasIconImage"));
            iconHost.Children.Add(icon);

            var image = new Image
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
            };
            image.Bind(Visual.IsVisibleProperty, new Binding("HasIconImage"));
            // The converter receives "16" as a string parameter, matching the 16 by 16 size the
            // image is fixed to.
            image.Bind(Image.SourceProperty, new Binding("IconImage")
            {
                Converter = ImageAssetToImageSourceConverter.Instance,
                ConverterParameter = "16",
            });
            iconHost.Children.Add(image);
            row.Children.Add(iconHost);

            // Node colour swatch.
            var swatch = new Border
            {
                Name = "NodeColorSwatch",
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 6, 0),
            };
            // Setting Name alone does not register the swatch in a scope built in code;
            // registering it explicitly lets lookups by name find it within this row.
            nameScope.Register("NodeColorSwatch", swatch);
            Grid.SetColumn(swatch, 1);
            swatch.Bind(Visual.IsVisibleProperty, new Binding("HasColorSwatch"));
            swatch.Bind(Border.BackgroundProperty, new Binding("ColorHex"));
            row.Children.Add(swatch);

            // Title and inline rename.
            var titleHost = new Panel();
            Grid.SetColumn(titleHost, 2);

            // The title column is star-sized, so long titles are trimmed with an ellipsis instead
            // of widening the row.
            var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Classes.Add("row-title");
            titleHost.Children.Add(title);

            // The rename slot shares the title's panel and draws over the title while IsEditing is
            // true.
            var renameSlot = new InlineRenameSlot();
            renameSlot.Bind(InlineRenameSlot.IsEditingProperty, new Binding("IsEditing"));
            TextElement.SetFontSize(renameSlot, 11);
            titleHost.Children.Add(renameSlot);
            row.Children.Add(titleHost);

            return row;
        }
    }
}
