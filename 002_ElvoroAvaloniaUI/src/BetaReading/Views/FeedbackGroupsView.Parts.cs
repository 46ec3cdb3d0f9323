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

// The named parts of the code-built rail and the rows its tree and bin templates build: the group, receipt and
// deleted-file rows, the bin's panel, and the detail bodies beside the tree.
public partial class FeedbackGroupsView : BoundViewControl<BetaReadingViewModel>
{
    private Grid PartGroupsRail = null!;
    private TreeView GroupTree = null!;
    private ListBox ImportBinList = null!;

    /// <summary>Builds the rail in code, then takes its named parts out of the view's name scope.</summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = NameScope.GetNameScope(this)
            ?? throw new System.InvalidOperationException("The feedback rail was built without a name scope.");
        PartGroupsRail = scope.Find<Grid>(nameof(PartGroupsRail))!;
        GroupTree = scope.Find<TreeView>(nameof(GroupTree))!;
        ImportBinList = scope.Find<ListBox>(nameof(ImportBinList))!;
    }

    /// <summary>
    /// One group in the rail: its folder (or, for no group, a warning), its name with the inline rename over
    /// it, its facts, and its actions button. The all-feedback row shows its count label instead.
    /// </summary>
    private Control BuildGroupRow(BetaFeedbackGroupSummaryVm group)
    {
        // A transparent brush, unlike no brush, keeps the whole padded row hit-testable.
        var root = new Border { Background = new ImmutableSolidColorBrush(0x00FFFFFFu), Padding = new Thickness(2, 1, 2, 1) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        root.Child = grid;

        var iconSlot = new Panel { Width = 16, Margin = new Thickness(0, 0, 6, 0) };
        var folder = new PhosphorIcon { VerticalAlignment = VerticalAlignment.Center };
        folder.Classes.Add("row-icon");
        folder.Bind(IsVisibleProperty, new Binding($"!{nameof(BetaFeedbackGroupSummaryVm.IsAll)}"));
        folder.Bind(PhosphorIcon.IconProperty, folder.GetResourceObservable("IconFolder"));
        iconSlot.Children.Add(folder);
        grid.Children.Add(iconSlot);

        var warning = new PhosphorIcon { Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(warning, 1);
        warning.Bind(IsVisibleProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.IsNoGroupWarning)));
        warning.Bind(PhosphorIcon.IconProperty, warning.GetResourceObservable("IconWarning"));
        ToolTip.SetTip(warning, "These responses are not assigned to a group.");
        grid.Children.Add(warning);

        var text = new StackPanel { Spacing = 1 };
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        // The name, the all-feedback label and the rename slot share one cell; visibility picks which
        // shows, and the rename slot comes last so it draws over the name while editing.
        var labels = new Panel();
        text.Children.Add(labels);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.Label)));
        name.Bind(IsVisibleProperty, new Binding($"!{nameof(BetaFeedbackGroupSummaryVm.IsAll)}"));
        name.BindClass("no-group", new Binding(nameof(BetaFeedbackGroupSummaryVm.IsNoGroupWarning)), null!);
        labels.Children.Add(name);
        var aggregate = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        aggregate.Classes.Add("aggregate-label");
        aggregate.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.AggregateLabel)));
        aggregate.Bind(IsVisibleProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.IsAll)));
        labels.Children.Add(aggregate);
        var rename = new InlineRenameSlot { BoxName = "GroupRenameBox" };
        rename.Bind(InlineRenameSlot.IsEditingProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.IsEditing)));
        TextElement.SetFontSize(rename, 12);
        TextElement.SetFontWeight(rename, FontWeight.SemiBold);
        labels.Children.Add(rename);

        var facts = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        facts.Classes.Add("chrome-meta");
        facts.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackGroupSummaryVm.FactsText)));
        text.Children.Add(facts);

        var overflow = new Button { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(overflow, 3);
        overflow.Classes.Add("row-action");
        overflow.Classes.Add("row-overflow");
        overflow.Bind(IsVisibleProperty, new Binding($"!{nameof(BetaFeedbackGroupSummaryVm.IsAll)}"));
        overflow.AddHandler(Button.ClickEvent, OnGroupOverflowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(overflow, "Group actions");
        AutomationProperties.SetName(overflow, "Group actions");
        var more = new PhosphorIcon();
        more.Bind(PhosphorIcon.IconProperty, more.GetResourceObservable("IconMore"));
        overflow.Content = more;
        grid.Children.Add(overflow);
        return root;
    }

    /// <summary>One imported file in the rail: its name over its facts, with its actions button.</summary>
    private Control BuildReceiptRow(BetaFeedbackReceiptVm receipt)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };

        var icon = new PhosphorIcon { Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.Classes.Add("row-icon");
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconDocument"));
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 1 };
        Grid.SetColumn(text, 1);
        var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackReceiptVm.FileName)));
        text.Children.Add(name);
        var facts = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        facts.Classes.Add("chrome-meta");
        facts.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackReceiptVm.FactsText)));
        text.Children.Add(facts);
        grid.Children.Add(text);

        var overflow = new Button { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(overflow, 2);
        overflow.Classes.Add("row-action");
        overflow.Classes.Add("row-overflow");
        overflow.AddHandler(Button.ClickEvent, OnReceiptOverflowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(overflow, "File actions");
        AutomationProperties.SetName(overflow, "File actions");
        var more = new PhosphorIcon();
        more.Bind(PhosphorIcon.IconProperty, more.GetResourceObservable("IconMore"));
        overflow.Content = more;
        grid.Children.Add(overflow);
        return grid;
    }

    /// <summary>The bin lists its deleted files one under another.</summary>
    private static Panel BuildImportBinPanel() => new StackPanel { Spacing = 2 };

    /// <summary>One deleted file in the bin: its name and when it was deleted, with a button that restores it.</summary>
    private static Control BuildRecycledImportRow(BetaFeedbackRecycledImportVm import)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(4, 2, 4, 2) };

        var text = new StackPanel { Spacing = 1 };
        var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackRecycledImportVm.FileName)));
        text.Children.Add(name);
        var facts = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        facts.Classes.Add("chrome-meta");
        facts.Bind(TextBlock.TextProperty, new Binding(nameof(BetaFeedbackRecycledImportVm.FactsText)));
        text.Children.Add(facts);
        grid.Children.Add(text);

        var restore = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(restore, 1);
        restore.Classes.Add("row-action");
        restore.Bind(Button.CommandProperty, new Binding(nameof(BetaFeedbackRecycledImportVm.RestoreCommand)));
        ToolTip.SetTip(restore, "Restore");
        AutomationProperties.SetName(restore, "Restore deleted file");
        var undo = new PhosphorIcon();
        undo.Bind(PhosphorIcon.IconProperty, undo.GetResourceObservable("IconUndo"));
        restore.Content = undo;
        grid.Children.Add(restore);
        return grid;
    }

    /// <summary>The selected file's detail: what it holds and where its feedback landed.</summary>
    private static Control BuildReceiptDetail(BetaFeedbackReceiptVm receipt) => new BetaFileDetailView { DataContext = receipt };

    /// <summary>A passage as the reader read it, opened from the file's detail.</summary>
    private static Control BuildSnapshotPeek(BetaSnapshotPeekVm peek) => new BetaSnapshotPeekView { DataContext = peek };
}
