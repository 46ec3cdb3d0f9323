/*
 * Builds one suggestion card per detected name, entirely in code, and binds every part of it to
 * the card's data context. The title and its tooltip show DetectedName, a text box edits
 * EditableName two-way, and an inline single-choice picker binds TagTypeChoices and
 * SelectedTagType. Create and Dismiss buttons carry the item in their Tag and route clicks to
 * handlers defined elsewhere in the view. A small record at the end pairs the format strip and
 * document chrome controls.
 */
using System;
using System.Linq;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Shared.Picker;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Search;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

public partial class SceneDraftView : UserControl
{
    /// <summary>Template for one detected-name suggestion card.</summary>
    private FuncDataTemplate<object> AnnotationSuggestionTemplate =>
        new((_, _) => BuildAnnotationSuggestionCard());

    /// <summary>Shows the detected name, lets the user correct it and choose a tag type,
    /// then create the tag or dismiss the suggestion.</summary>
    private Control BuildAnnotationSuggestionCard()
    {
        var card = new Border
        {
            Padding = new Thickness(7, 7, 7, 7),
            Margin = new Thickness(0, 0, 0, 4),
        };
        card.Classes.Add("tag-card");
        // A resource observable keeps the background in step with resource changes, such as a
        // theme switch, instead of reading the brush once.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LayerFillColorDefaultBrush"));

        var content = new StackPanel { Spacing = 5 };
        card.Child = content;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("DetectedName"));
        // The tooltip stays bound to DetectedName, so the raw detection remains visible after the
        // user corrects EditableName in the box below.
        title.Bind(ToolTip.TipProperty, new Binding("DetectedName") { StringFormat = "As detected: {0}" });
        content.Children.Add(title);

        var nameBox = new TextBox();
        nameBox.Classes.Add("filter-control");
        // TwoWay is needed so that corrections typed here are written back to the item that a
        // later Create acts on.
        nameBox.Bind(TextBox.TextProperty, new Binding("EditableName") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(nameBox, "Tag name: edit to correct a detector artifact before creating");
        content.Children.Add(nameBox);

        var typePicker = new EntityPickerControl
        {
            Presentation = EntityPickerPresentation.Inline,
            Mode = EntityPickerMode.Single,
            ShowBulkSelectionActions = false,
            Placeholder = "Tag type…",
        };
        typePicker.Bind(EntityPickerControl.ItemsSourceProperty, new Binding("TagTypeChoices"));
        // TwoWay writes the user's pick back to SelectedTagType; the picker only reads
        // TagTypeChoices.
        typePicker.Bind(EntityPickerControl.SelectedItemProperty, new Binding("SelectedTagType") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(typePicker, "Where the new tag lives");
        content.Children.Add(typePicker);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        content.Children.Add(actions);

        var createButton = new Button { Content = "Create tag" };
        createButton.Classes.Add("tool");
        createButton.Classes.Add("compact-control");
        // Enablement follows the item's CanCreateTag, so the button cannot be clicked while the
        // item reports it cannot create a tag.
        createButton.Bind(InputElement.IsEnabledProperty, new Binding("CanCreateTag"));
        // A path-less Binding puts the whole data-context item into Tag, which lets the click
        // handler get the suggestion from the sender button.
        createButton.Bind(Control.TagProperty, new Binding());
        createButton.Click += OnCreateAnnotationSuggestionClick;
        ToolTip.SetTip(createButton, "Add this name to the library at the chosen type's root. No prose is marked");
        actions.Children.Add(createButton);

        var dismissButton = new Button { Content = "Dismiss" };
        dismissButton.Classes.Add("tool");
        dismissButton.Classes.Add("compact-control");
        // Same whole-item Tag as the Create button, so the dismiss handler also knows which
        // suggestion was clicked.
        dismissButton.Bind(Control.TagProperty, new Binding());
        dismissButton.Click += OnDismissAnnotationSuggestionClick;
        ToolTip.SetTip(dismissButton, "Hide this name for the rest of the session");
        actions.Children.Add(dismissButton);

        return card;
    }
}

/// <summary>The format strip and document chrome of the draft toolbar, held as separate controls.</summary>
public sealed record DetachedToolbar(Control FormatStrip, Control DocChrome);
