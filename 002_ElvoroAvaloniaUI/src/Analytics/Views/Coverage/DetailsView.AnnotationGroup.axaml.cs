using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;
public partial class DetailsView : UserControl
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Builds the collapsible details panel for the data context it is placed in; every binding
        /// below resolves against that context.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var expander = new Expander();
            // Two-way so that expanding or collapsing by the user writes back to
            // IsExpanded, and the view model can also open or close the panel.
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
            expander.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);

            var headerPanel = new StackPanel();
            expander.Header = headerPanel;
            headerPanel.Orientation = Orientation.Horizontal;
            headerPanel.Spacing = 6.0;

            var titleButton = new Button();
            headerPanel.Children.Add(titleButton);
            titleButton.Bind(ContentControl.ContentProperty, new Binding("SceneTitle"));
            titleButton.Classes.Add("title-link");
            titleButton.Classes.Add("header-section");
            titleButton.Bind(Button.CommandProperty, new Binding("OpenSceneCommand"));
            // The title stays clickable only while the scene can be opened, which keeps OpenSceneCommand
            // from running with nothing to act on.
            titleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanOpenScene"));

            var badge = new Border();
            headerPanel.Children.Add(badge);
            badge.Classes.Add("badge");

            var countText = new TextBlock();
            badge.Child = countText;
            countText.Bind(TextBlock.TextProperty, new Binding("Count"));

            var contentPanel = new StackPanel();
            expander.Content = contentPanel;
            contentPanel.Spacing = 8.0;
            contentPanel.Margin = new Thickness(18.0, 6.0, 0.0, 10.0);

            var manuscriptPanel = new StackPanel();
            contentPanel.Children.Add(manuscriptPanel);
            // The whole section, heading included, is hidden when HasManuscriptRows is false, so an
            // empty list never shows a bare title.
            manuscriptPanel.Bind(Visual.IsVisibleProperty, new Binding("HasManuscriptRows"));
            manuscriptPanel.Spacing = 4.0;

            var manuscriptTitle = new TextBlock();
            manuscriptPanel.Children.Add(manuscriptTitle);
            manuscriptTitle.Text = "MANUSCRIPT";
            manuscriptTitle.Classes.Add("subsection-title");

            var manuscriptItems = new ItemsControl();
            manuscriptPanel.Children.Add(manuscriptItems);
            manuscriptItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ManuscriptRows"));
            // The template follows the resource once the panel joins a tree that holds the key;
            // until then rows fall back to default item rendering.
            manuscriptItems.Bind(ItemsControl.ItemTemplateProperty, manuscriptItems.GetResourceObservable("SceneAnnotationRowTemplate"));

            var notesPanel = new StackPanel();
            contentPanel.Children.Add(notesPanel);
            notesPanel.Bind(Visual.IsVisibleProperty, new Binding("HasNoteGroups"));
            notesPanel.Spacing = 6.0;

            var notesTitle = new TextBlock();
            notesPanel.Children.Add(notesTitle);
            notesTitle.Text = "NOTES";
            notesTitle.Classes.Add("subsection-title");

            var notesItems = new ItemsControl();
            notesPanel.Children.Add(notesItems);
            notesItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("NoteGroups"));
            // Each note group is built by the annotations section builder directly rather than
            // through a resource lookup.
            notesItems.ItemTemplate = new FuncDataTemplate<BackgroundNoteAnnotationGroupVm>((_, _) => BuildAnnotationsSection());

            return expander;
        }
    }
}
