using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>
/// The stage-read header view: a heading (or the "Untitled beat" placeholder), the formatted
/// title with its annotation spans, the grouped tag chips, and the scene's own relationships.
/// </summary>
public partial class SceneReadView : UserControl
{
    /// <summary>
    /// The header card: heading and placeholder, formatted title, tag groups and relationships.
    /// </summary>
    private Control BuildSceneHeader()
    {
        var heading = new TextBlock();
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        heading.Classes.Add("header-page");
        heading.TextWrapping = TextWrapping.Wrap;
        // The heading and the placeholder bind to opposite values of TitleIsBlank, so exactly one of
        // them shows inside the shared Panel.
        heading.Bind(Visual.IsVisibleProperty, new Binding("!TitleIsBlank"));

        var untitled = new TextBlock { Text = "Untitled beat" };
        untitled.Classes.Add("empty-state");
        untitled.FontStyle = FontStyle.Italic;
        untitled.Bind(Visual.IsVisibleProperty, new Binding("TitleIsBlank"));

        var headingPanel = new Panel();
        headingPanel.Children.Add(heading);
        headingPanel.Children.Add(untitled);

        // The description is annotated text: the formatted view carries the runs and the annotation
        // spans.
        var titleView = new FormattedTextView();
        titleView.Bind(FormattedTextView.TextProperty, new Binding("DescriptionText"));
        titleView.Bind(FormattedTextView.RunsProperty, new Binding("DescriptionRuns"));
        titleView.Bind(FormattedTextView.AnnotationsProperty, new Binding("DescriptionAnnotations"));

        var tagsLabel = new TextBlock();
        tagsLabel.Classes.Add("micro-label");
        tagsLabel.Text = "TAGS";
        tagsLabel.Margin = new Thickness(0, 4, 0, 0);

        var tagGroups = new ItemsControl();
        tagGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagGroups"));
        // Each tag group is built fresh per item; the template ignores its arguments, so the
        // group's bindings resolve against the item's data context.
        tagGroups.ItemTemplate = new FuncDataTemplate<ISceneTagGroupReadPresentation>((_, _) => BuildTagGroup());

        var relationships = new StackPanel { Spacing = 3 };
        // The whole block, label included, collapses when HasRelationships is false, so no bare
        // "RELATIONSHIPS" heading appears on its own.
        relationships.Bind(Visual.IsVisibleProperty, new Binding("HasRelations"));

        var relationshipsLabel = new TextBlock();
        relationshipsLabel.Classes.Add("micro-label");
        relationshipsLabel.Text = "RELATIONSHIPS";
        relationships.Children.Add(relationshipsLabel);

        var relationItems = new ItemsControl();
        relationItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Relations"));
        // The wrap panel has to be set before items arrive to avoid a relayout from the default
        // panel.
        UseWrapItemsPanel(relationItems);
        relationItems.ItemTemplate = new FuncDataTemplate<ISceneRelationReadPresentation>((_, _) => BuildRelationChip());
        relationships.Children.Add(relationItems);

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(headingPanel);
        content.Children.Add(titleView);
        content.Children.Add(tagsLabel);
        content.Children.Add(tagGroups);
        content.Children.Add(relationships);

        var card = new Border();
        card.Classes.Add("group-box");
        card.Padding = new Thickness(14, 12, 14, 12);
        card.Child = content;
        return card;
    }

    /// <summary>
    /// One tag group: its tags as wrapping chips.
    /// </summary>
    private Control BuildTagGroup()
    {
        // The bottom margin of 4 separates consecutive groups; the stack's own spacing only
        // applies between children within one group.
        var group = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 0, 4) };

        var tags = new ItemsControl();
        // Binds against the tag group presentation, not the scene, since this control is the
        // group's template root.
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        UseWrapItemsPanel(tags);
        tags.ItemTemplate = new FuncDataTemplate<ISceneTagReadPresentation>((_, _) => BuildTagChip());
        group.Children.Add(tags);

        return group;
    }

    private void UseWrapItemsPanel(ItemsControl items)
    {
        // Looks up the shared wrap panel template by key; if the resource is missing or is not an
        // ITemplate<Panel?>, the ItemsControl keeps its default vertical panel, so chips stack
        // instead of wrapping.
        if (this.TryFindResource("HorizontalWrapItemsPanel", out var resource) && resource is ITemplate<Panel?> panel)
            items.ItemsPanel = panel;
    }
}
