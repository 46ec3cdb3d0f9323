/*
 * Builds a single version row in code instead of markup and returns it for the caller to place and
 * give a version item as its DataContext. The row stacks a three-column grid: a pool icon, a text
 * column, and an overflow button. In the text column the facts line and the inline rename editor
 * share one cell and switch on IsEditing. Tooltip, label, facts and editing state all come from
 * bindings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class FeedbackGroupsView : BoundViewControl<BetaReadingViewModel>
{
    /// <summary>
    /// Builds one version row. The bindings resolve against the row's DataContext, so the caller
    /// must set a version item exposing Label, FactsText, Tooltip and IsEditing.
    /// </summary>
    private StackPanel BuildVersionRow()
    {
        // The alpha-zero background keeps the row hit-testable across its gaps, so the bound
        // tooltip appears wherever the pointer rests on the row.
        var row = new StackPanel
        {
            Spacing = 1,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            [!ToolTip.TipProperty] = new Binding("Tooltip")
        };

        // The star middle column takes the width the icon and button leave, which is what lets the
        // text trimming shorten long labels.
        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        row.Children.Add(rowGrid);

        var poolIcon = new PhosphorIcon
        {
            Classes = { "row-icon" },
            VerticalAlignment = VerticalAlignment.Center
        };
        // Taking the icon through a resource observable lets it follow later changes to that
        // resource instead of fixing it at build time.
        poolIcon.Bind(PhosphorIcon.IconProperty, poolIcon.GetResourceObservable("IconVersionPool"));

        // A fixed width keeps every row's text starting at the same offset.
        var iconHost = new Panel
        {
            Width = 16,
            Margin = new Thickness(0, 0, 6, 0),
            Children = { poolIcon }
        };
        Grid.SetColumn(iconHost, 0);
        rowGrid.Children.Add(iconHost);

        var textColumn = new StackPanel { Spacing = 1 };
        Grid.SetColumn(textColumn, 1);
        rowGrid.Children.Add(textColumn);

        var nameText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Label")
        };
        textColumn.Children.Add(nameText);

        // This panel stacks its children in one cell, so the editor replaces the facts line
        // without shifting the layout.
        var metaHost = new Panel();
        textColumn.Children.Add(metaHost);

        var metaText = new TextBlock
        {
            Classes = { "chrome-meta" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("FactsText"),
            [!Visual.IsVisibleProperty] = new Binding("!IsEditing")
        };
        metaHost.Children.Add(metaText);

        var renameSlot = new InlineRenameSlot
        {
            BoxName = "VersionRenameBox"
        };
        renameSlot.Bind(InlineRenameSlot.IsEditingProperty, new Binding("IsEditing"));
        // Sets an inherited font size of 11 for text inside the rename slot.
        TextElement.SetFontSize(renameSlot, 11);
        metaHost.Children.Add(renameSlot);

        var overflowIcon = new PhosphorIcon();
        overflowIcon.Bind(PhosphorIcon.IconProperty, overflowIcon.GetResourceObservable("IconMore"));

        var overflowButton = new Button
        {
            Classes = { "row-action", "row-overflow" },
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = overflowIcon
        };
        overflowButton.AddHandler(Button.ClickEvent, OnVersionOverflowClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The button shows only an icon, so the same text serves as its tooltip and its accessible
        // name.
        ToolTip.SetTip(overflowButton, "Version actions");
        AutomationProperties.SetName(overflowButton, "Version actions");
        Grid.SetColumn(overflowButton, 2);
        rowGrid.Children.Add(overflowButton);

        return row;
    }
}
