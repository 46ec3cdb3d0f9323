using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage;

/// <summary>
/// Builds the usage calendar in code: the month bar (previous, the month title that opens the
/// month picker, next, and the summary scope pill), the summary of the counted span with its
/// promotion breakdown, the weekday headers, and the day grid. Every binding resolves against the
/// <see cref="UsagePaneViewModel"/> the view is given as DataContext; the row templates come from
/// the builders of the other parts.
/// </summary>
public partial class UsageView
{
    /// <summary>The month title; its flyout is the month picker.</summary>
    private Button MonthTitleButton = null!;

    private void InitializeComponent()
    {
        var page = new StackPanel { Spacing = 10, Margin = new Thickness(4) };

        page.Children.Add(CreateMonthBar());
        page.Children.Add(CreateSummary());

        var empty = new TextBlock
        {
            Text = "No writing sessions recorded yet.",
            TextWrapping = TextWrapping.Wrap,
        };
        empty.Classes.Add("empty-state");
        empty.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(UsagePaneViewModel.HasAnyData)));
        page.Children.Add(empty);

        var headers = new ItemsControl
        {
            ItemsPanel = CreateDayHeaderPanelTemplate(),
            ItemTemplate = CreateDayHeaderTemplate(),
        };
        headers.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(UsagePaneViewModel.WeekdayHeaders)));
        page.Children.Add(headers);

        var days = new ItemsControl
        {
            ItemsPanel = CreateDayPanelTemplate(),
            ItemTemplate = new FuncDataTemplate<UsageDayCellVm>((_, _) => BuildDayCell()),
        };
        days.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(UsagePaneViewModel.Days)));
        page.Children.Add(days);

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = page,
        };
    }

    private Control CreateMonthBar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var previous = new Button { Content = "◀", VerticalAlignment = VerticalAlignment.Center };
        previous.Classes.Add("tool");
        previous.Bind(Button.CommandProperty, new Binding(nameof(UsagePaneViewModel.PrevMonthCommand)));
        previous.Bind(InputElement.IsEnabledProperty, new Binding(nameof(UsagePaneViewModel.CanGoPrevMonth)));
        ToolTip.SetTip(previous, "Previous month");
        bar.Children.Add(previous);

        MonthTitleButton = new Button { VerticalAlignment = VerticalAlignment.Center, Flyout = new Flyout { Content = CreateMonthPicker() } };
        MonthTitleButton.Classes.Add("tool");
        MonthTitleButton.Classes.Add("header-section");
        MonthTitleButton.Bind(ContentControl.ContentProperty, new Binding(nameof(UsagePaneViewModel.MonthTitle)));
        ToolTip.SetTip(MonthTitleButton, "Pick a month");
        bar.Children.Add(MonthTitleButton);

        var next = new Button { Content = "▶", VerticalAlignment = VerticalAlignment.Center };
        next.Classes.Add("tool");
        next.Bind(Button.CommandProperty, new Binding(nameof(UsagePaneViewModel.NextMonthCommand)));
        next.Bind(InputElement.IsEnabledProperty, new Binding(nameof(UsagePaneViewModel.CanGoNextMonth)));
        ToolTip.SetTip(next, "Next month");
        bar.Children.Add(next);

        var scope = new Button { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        scope.Classes.Add("tool");
        scope.Bind(ContentControl.ContentProperty, new Binding(nameof(UsagePaneViewModel.ScopeButtonLabel)));
        scope.Bind(Button.CommandProperty, new Binding(nameof(UsagePaneViewModel.CycleScopeCommand)));
        ToolTip.SetTip(scope, "Change the span the summary counts over");
        bar.Children.Add(scope);

        return bar;
    }

    /// <summary>The month picker: the browsed year with its ◀/▶ steps above a grid of months.</summary>
    private static Control CreateMonthPicker()
    {
        var picker = new StackPanel { Spacing = 6, Margin = new Thickness(6) };

        var yearRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        var previousYear = new Button { Content = "◀" };
        previousYear.Bind(Button.CommandProperty, new Binding(nameof(UsagePaneViewModel.PickerPrevYearCommand)));
        previousYear.Bind(InputElement.IsEnabledProperty, new Binding(nameof(UsagePaneViewModel.CanPickerPrevYear)));
        yearRow.Children.Add(previousYear);
        var year = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        year.Classes.Add("header-section");
        year.Bind(TextBlock.TextProperty, new Binding(nameof(UsagePaneViewModel.PickerYearLabel)));
        yearRow.Children.Add(year);
        var nextYear = new Button { Content = "▶" };
        nextYear.Bind(Button.CommandProperty, new Binding(nameof(UsagePaneViewModel.PickerNextYearCommand)));
        nextYear.Bind(InputElement.IsEnabledProperty, new Binding(nameof(UsagePaneViewModel.CanPickerNextYear)));
        yearRow.Children.Add(nextYear);
        picker.Children.Add(yearRow);

        var months = new ItemsControl
        {
            ItemsPanel = CreateToolPanelTemplate(),
            ItemTemplate = CreateToolButtonTemplate(),
        };
        months.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(UsagePaneViewModel.Months)));
        picker.Children.Add(months);

        return picker;
    }

    /// <summary>The counted span's title, time, promotions and warning change, then the breakdown.</summary>
    private static Control CreateSummary()
    {
        var summary = new StackPanel { Spacing = 3 };
        summary.Bind(Visual.IsVisibleProperty, new Binding(nameof(UsagePaneViewModel.HasAnyData)));

        var title = new TextBlock();
        title.Classes.Add("header-group");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(UsagePaneViewModel.SummaryTitle)));
        summary.Children.Add(title);

        var time = new TextBlock();
        time.Classes.Add("header-section");
        time.Bind(TextBlock.TextProperty, new Binding(nameof(UsagePaneViewModel.SummaryTimeText)));
        summary.Children.Add(time);

        var promotions = new TextBlock();
        promotions.Classes.Add("meta");
        promotions.Bind(TextBlock.TextProperty, new Binding(nameof(UsagePaneViewModel.SummaryPromotionsText)));
        promotions.Bind(Visual.IsVisibleProperty, new Binding(nameof(UsagePaneViewModel.SummaryHasPromotions)));
        summary.Children.Add(promotions);

        var warning = new TextBlock();
        warning.Classes.Add("meta");
        warning.Bind(TextBlock.TextProperty, new Binding(nameof(UsagePaneViewModel.SummaryWarningText)));
        warning.Bind(Visual.IsVisibleProperty, new Binding(nameof(UsagePaneViewModel.SummaryHasWarning)));
        summary.Children.Add(warning);

        var breakdown = new ItemsControl { ItemTemplate = CreateValueRowTemplate(), MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
        breakdown.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(UsagePaneViewModel.PromotionBreakdown)));
        summary.Children.Add(breakdown);

        return summary;
    }
}
