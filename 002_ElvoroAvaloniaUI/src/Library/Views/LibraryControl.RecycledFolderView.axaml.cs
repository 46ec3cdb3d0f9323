/*
 * Builds, in code, two views whose bindings resolve by property name against a
 * HierarchyNodeViewModel in the DataContext. BuildRecycledFolderView returns an expander whose
 * header shows either a glyph or an image icon, the display name and the source path. Its body is
 * a nested HierarchyTreeControl fed from the node's Children, so the tree repeats one level down.
 * Selection changes in every nested tree go to OnRecycledFolderSelectionChanged. BuildNodeTileView
 * returns a compact horizontal icon-and-name tile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Hierarchy;

namespace Elvoro.AvaloniaUI.Library.Views;

/// Library section top-level root.
public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    private Control BuildRecycledFolderView()
    {
        var expander = new Expander();
        expander.Classes.Add(@"recycled-folder");
        // The two-way binding writes a user's expand or collapse back to IsExpanded, and lets the
        // view model open or close the folder itself.
        expander.Bind(Expander.IsExpandedProperty, new Binding(nameof(HierarchyNodeViewModel.IsExpanded)) { Mode = BindingMode.TwoWay });
        expander.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The star title column takes whatever width the two Auto columns leave, so a long name is
        // cut with an ellipsis instead of pushing the source path out of view.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
            MinHeight = 24d,
        };
        expander.Header = header;

        // A Panel stacks its children in the same cell, so the glyph and the image share one slot
        // and their visibility bindings decide which one shows.
        var iconHost = new Panel { Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetColumn(iconHost, 0);
        header.Children.Add(iconHost);

        var icon = new PhosphorIcon();
        iconHost.Children.Add(icon);
        icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(HierarchyNodeViewModel.Icon)));
        icon.Bind(PhosphorIcon.WeightProperty, new Binding(nameof(HierarchyNodeViewModel.IconWeight)));
        icon.BindClass(@"authored-icon", new Binding(nameof(HierarchyNodeViewModel.IconStyleClass)), null!);
        icon.BindClass(@"color-icon", new Binding(nameof(HierarchyNodeViewModel.IconStyleClass)), null!);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The leading "!" negates HasImageIcon, so the glyph shows only when the node has no
        // image. Together with the image binding below, exactly one of the two is visible.
        icon.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(HierarchyNodeViewModel.HasImageIcon)));

        var image = new Image
        {
            Width = 16d,
            Height = 16d,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        iconHost.Children.Add(image);
        image.Bind(Visual.IsVisibleProperty, new Binding(nameof(HierarchyNodeViewModel.HasImageIcon)));
        // The converter parameter "16" matches the image's 16 by 16 pixel size.
        image.Bind(Image.SourceProperty, new Binding(nameof(HierarchyNodeViewModel.ImageIcon))
        {
            Converter = ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = @"16",
        });

        var title = new TextBlock();
        header.Children.Add(title);
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding(nameof(HierarchyNodeViewModel.DisplayName)));
        title.Classes.Add(@"row-title");
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var sourcePath = new TextBlock();
        header.Children.Add(sourcePath);
        Grid.SetColumn(sourcePath, 2);
        sourcePath.Bind(TextBlock.TextProperty, new Binding(nameof(HierarchyNodeViewModel.SourcePath)));
        sourcePath.Classes.Add(@"micro-label");
        sourcePath.Margin = new Thickness(8, 0, 0, 0);
        sourcePath.VerticalAlignment = VerticalAlignment.Center;
        sourcePath.TextTrimming = TextTrimming.CharacterEllipsis;

        // Each folder's children render in their own tree, so nested folders repeat this same
        // structure.
        var contents = new HierarchyTreeControl();
        expander.Content = contents;
        contents.Classes.Add(@"recycled-folder-contents");
        contents.Bind(HierarchyTreeControl.ItemsSourceProperty, new Binding(nameof(HierarchyNodeViewModel.Children)));
        // A handler is attached to every expander this method builds, so selection from any
        // recycled folder reaches the same method.
        contents.SelectionChanged += OnRecycledFolderSelectionChanged;
        contents.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The 14 pixel left margin indents the children under their folder header.
        contents.Margin = new Thickness(14, 0, 0, 2);

        return expander;
    }

    /// <summary>
    /// Unlike the folder header, this tile binds only Icon, so the glyph uses the icon's default
    /// weight and style classes.
    /// </summary>
    private Control BuildNodeTileView()
    {
        var tile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2d,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var icon = new PhosphorIcon();
        tile.Children.Add(icon);
        icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(HierarchyNodeViewModel.Icon)));
        icon.HorizontalAlignment = HorizontalAlignment.Center;

        var name = new TextBlock();
        tile.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding(nameof(HierarchyNodeViewModel.DisplayName)));
        name.Classes.Add(@"micro-label");
        name.TextAlignment = TextAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        return tile;
    }
}
