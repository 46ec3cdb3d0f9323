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
            // IsDetailsExpanded, and the view model can also open or close the panel.
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsDetailsExpanded") { Mode = BindingMode.TwoWay });
            expander.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);

            var headerPanel = new StackPanel();
            expander.Header = headerPanel;
            headerPanel.Orientation = Orientation.Horizontal;
            headerPanel.Spacing = 6.0;

            var titleButton = new Button();
            headerPanel.Children.Add(titleButton);
            titleButton.Bind(ContentControl.ContentProperty, new Binding("DetailsTitle"));
            titleButton.Classes.Add("title-link");
            titleButton.Classes.Add("header-section");
            titleButton.Bind(Button.CommandProperty, new Binding("DetailsCommand"));
            // The title stays clickable only while an item is selected, which keeps DetailsCommand
            // from running with nothing to act on.
            titleButton.Bind(InputElement.IsEnabledProperty, new Binding("IsDetailsSelected"));

            var badge = new Border();
            headerPanel.Children.Add(badge);
            badge.Classes.Add("badge");

            var countText = new TextBlock();
            badge.Child = countText;
            countText.Bind(TextBlock.TextProperty, new Binding("DetailsCountText"));

            var contentPanel = new StackPanel();
            expander.Content = contentPanel;
            contentPanel.Spacing = 8.0;
            contentPanel.Margin = new Thickness(18.0, 6.0, 0.0, 10.0);

            var manuscriptPanel = new StackPanel();
            contentPanel.Children.Add(manuscriptPanel);
            // The whole section, heading included, is hidden when HasManuscript is false, so an
            // empty list never shows a bare title.
            manuscriptPanel.Bind(Visual.IsVisibleProperty, new Binding("HasManuscript"));
            manuscriptPanel.Spacing = 4.0;

            var manuscriptTitle = new TextBlock();
            manuscriptPanel.Children.Add(manuscriptTitle);
            manuscriptTitle.Text = "MANUSCRIPT";
            manuscriptTitle.Classes.Add("subsection-title");

            var manuscriptItems = new ItemsControl();
            manuscriptPanel.Children.Add(manuscriptItems);
            manuscriptItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ManuscriptRows"));
            // The template is looked up from resources at build time; if no resource by that key
            // is found, the cast yields null and rows fall back to default item rendering.
            manuscriptItems.ItemTemplate = new StaticResourceExtension("SceneAnnotationRowTemplate").ProvideValue(serviceProvider) as IDataTemplate;

            var notesPanel = new StackPanel();
            contentPanel.Children.Add(notesPanel);
            notesPanel.Bind(Visual.IsVisibleProperty, new Binding("HasNotes"));
            notesPanel.Spacing = 6.0;

            var notesTitle = new TextBlock();
            notesPanel.Children.Add(notesTitle);
            notesTitle.Text = "NOTES";
            notesTitle.Classes.Add("subsection-title");

            var notesItems = new ItemsControl();
            notesPanel.Children.Add(notesItems);
            notesItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("NoteRows"));
            // Each note group is built by calling Build_11 directly rather than through a resource
            // lookup, so the same serviceProvider from this build is reused for every group row.
            notesItems.ItemTemplate = new FuncDataTemplate<BackgroundNoteAnnotationGroupVm>((_, _) => (Control)Build_11(serviceProvider));

            return expander;
        }
    }
}
