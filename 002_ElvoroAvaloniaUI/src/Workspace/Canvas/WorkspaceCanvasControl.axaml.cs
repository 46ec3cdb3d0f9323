/*
 * Builds, entirely in code, the card that shows one alternate version of a scene: a header row
 * with the edit name, detail text and a Compare button, and below it a compare region with Current
 * and Alternate columns plus Swap in and Open scene buttons. Every Binding here is a bare path, so
 * it resolves against whatever DataContext the returned Border receives or inherits. Colours come
 * from resource keys rather than fixed brushes, and the whole tree is returned as one unattached
 * Border.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Automation;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

/// <summary>
/// The workspace's canvas surface, built on
/// <see cref="InteractiveCanvasControl{TViewModel,TLayer}"/>.
/// </summary>
public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Builds the per-card "Versions" panel for an alternate version of a scene.
    /// </summary>
    private Border BuildPotentialPanel()
    {
        // Binds to the resource observable instead of assigning a brush once, so the property
        // follows the resource whenever it changes, for example on a theme switch, rather than
        // keeping the first looked-up value.
        static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        // The root vertical stack; its children render top to bottom in the order they are added,
        // header row first and compare region last.
        var stack = new StackPanel { Spacing = 7 };
        var panel = new Border
        {
            Classes = { "potential-card" },
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        // The card fill and its 1-pixel outline both come from theme resources through the helper.
        BindResource(panel, Border.BackgroundProperty, "WsSceneFillColor");
        BindResource(panel, Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        // Header row: edit name + meta, Compare.
        var editName = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("EditName"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Kept as a local rather than declared inline so its foreground can be bound through the
        // helper before it is placed in the header.
        BindResource(editName, TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        // The star column takes whatever width the Auto column leaves after the Compare button's
        // natural size, so a long edit name is ellipsis-trimmed instead of pushing the button out.
        stack.Children.Add(new Grid
        {
            ColumnSpacing = 10,
            MinHeight = 40,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children =
            {
                new StackPanel
                {
                    // Both text lines trim with an ellipsis, so together they keep the header to
                    // two lines at most.
                    [Grid.ColumnProperty] = 0,
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 0,
                    Children =
                    {
                        editName,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("PotentialDetail"),
                            Classes = { "body" },
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "Compare",
                    Classes = { "tool", "compact-control" },
                    [!Button.CommandProperty] = new Binding("CompareCommand"),
                    [AutomationProperties.NameProperty] = "Compare potential versions"
                }
            }
        });

        // Compare region, shown while compare is open: paired Current / Alternate cells.
        var compareStack = new StackPanel { Spacing = 8 };
        // Always built, but shown only while IsCompareVisible is true; when hidden it takes no
        // layout space, so the card collapses to the header row.
        var compare = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsCompareVisible"),
            Padding = new Thickness(0, 8, 0, 2),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = compareStack
        };
        // Only the top edge has thickness, which draws a single divider line between the header
        // and the compare region.
        BindResource(compare, Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        // Fixed section label; only the note below it and the two column bodies are bound.
        compareStack.Children.Add(new TextBlock
        {
            Text = "DIFFERENCES FROM CURRENT SCENE",
            Classes = { "header-group" }
        });
        // Wraps without a line limit, unlike the two column bodies.
        compareStack.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CatchUpNote"),
            Classes = { "meta" },
            TextWrapping = TextWrapping.Wrap
        });
        // Two equal star columns split the width evenly between Current and Alternate regardless
        // of text length.
        compareStack.Children.Add(new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            Children =
            {
                new StackPanel
                {
                    // Each body wraps and is capped by MaxLines = 3, so neither side can grow the
                    // card past three lines of text.
                    [Grid.ColumnProperty] = 0,
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = "CURRENT", Classes = { "header-group" } },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("CurrentSide"),
                            Classes = { "body-primary" },
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 3
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = "ALTERNATE", Classes = { "header-group" } },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("PotentialDetail"),
                            Classes = { "body-primary" },
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 3
                        }
                    }
                }
            }
        });
        // Swap row: 'Swap in' and 'Open scene'.
        compareStack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Button
                {
                    // Both buttons carry only command bindings, so their enabled state comes from
                    // the bound commands.
                    Content = "Swap in",
                    Classes = { "accent", "compact-control" },
                    [!Button.CommandProperty] = new Binding("SwapInCommand")
                },
                new Button
                {
                    Content = "Open scene",
                    Classes = { "tool", "compact-control" },
                    [!Button.CommandProperty] = new Binding("OpenPotentialCommand")
                }
            }
        });

        // Added last so the compare region sits under the header row inside the same card.
        stack.Children.Add(compare);
        // Returns the outer Border, which holds the whole tree through its Child.
        return panel;
    }
}
