using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.VisualCore.Guidance;

namespace Elvoro.AvaloniaUI.Guidance;

/// <summary>
/// The item templates of the topic browser and the tracked-checks view. Each builder makes one
/// item's tree, bound against the item it is applied to (the template's data context).
/// </summary>
public sealed partial class DesktopGuidedTourHost
{
    /// <summary>A chapter row: its title over a two-line summary.</summary>
    private static Control BuildChapterItem()
        => new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(2, 4),
            Children =
            {
                new TextBlock
                {
                    Classes = { "row-title" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding(nameof(GuidedTourChapter.Title)),
                },
                new TextBlock
                {
                    Classes = { "guide-meta" },
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding(nameof(GuidedTourChapter.Summary)),
                },
            },
        };

    /// <summary>A step row: the step's title.</summary>
    private static Control BuildStepItem()
        => new TextBlock
        {
            Classes = { "row-title" },
            Margin = new Thickness(2, 4),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(GuidedTourStep.Title)),
        };

    /// <summary>A search result: the matched step's title over the chapter it belongs to.</summary>
    private static Control BuildSearchMatchItem()
        => new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(2, 4),
            Children =
            {
                new TextBlock
                {
                    Classes = { "row-title" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding($"{nameof(GuideSearchMatch.Step)}.{nameof(GuidedTourStep.Title)}"),
                },
                new TextBlock
                {
                    Classes = { "guide-meta" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding($"{nameof(GuideSearchMatch.Chapter)}.{nameof(GuidedTourChapter.Title)}"),
                },
            },
        };

    /// <summary>
    /// A family of tracked checks: its title as an eyebrow, its introduction, then one row per
    /// check kind. The kinds list hides when the family says it has none.
    /// </summary>
    private static Control BuildTrackedCheckFamilyItem()
        => new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 20),
            Children =
            {
                new TextBlock
                {
                    Classes = { "guide-eyebrow" },
                    FontSize = 13,
                    [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckFamilyVm.Title)),
                },
                new TextBlock
                {
                    Classes = { "guide-body" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckFamilyVm.Intro)),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(TrackedCheckFamilyVm.Kinds)),
                    [!IsVisibleProperty] = new Binding(nameof(TrackedCheckFamilyVm.HasKinds)),
                    ItemTemplate = new FuncDataTemplate<TrackedCheckKindVm>((_, _) => BuildTrackedCheckKindItem()),
                },
            },
        };

    /// <summary>
    /// One check kind: its glyph tinted by severity, then its name with the severity icon and
    /// label, over what the check means.
    /// </summary>
    private static Control BuildTrackedCheckKindItem()
    {
        var glyph = new TextBlock
        {
            Width = 24,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Top,
            [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckKindVm.Glyph)),
            [!TextBlock.ForegroundProperty] = new Binding(nameof(TrackedCheckKindVm.SeverityBrush)),
        };

        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Classes = { "row-title" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckKindVm.Label)),
                },
                new PhosphorIcon
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!PhosphorIcon.IconProperty] = new Binding(nameof(TrackedCheckKindVm.SeverityIcon)),
                    [!PhosphorIcon.ForegroundProperty] = new Binding(nameof(TrackedCheckKindVm.SeverityBrush)),
                },
                new TextBlock
                {
                    Classes = { "guide-meta" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckKindVm.SeverityLabel)),
                },
            },
        };

        var explanation = new TextBlock
        {
            Classes = { "guide-body" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(TrackedCheckKindVm.Explanation)),
        };

        var text = new StackPanel { Spacing = 2, Children = { heading, explanation } };
        Grid.SetColumn(text, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 4),
            Children = { glyph, text },
        };
    }
}
