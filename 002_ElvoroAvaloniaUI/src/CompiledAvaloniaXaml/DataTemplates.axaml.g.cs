#pragma warning disable 1591

using Avalonia;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AvaloniaResources
    {
        private partial class GhostSectionTemplate
        {
            public static object BuildGhostSection(global::System.IServiceProvider serviceProvider)
            {
                global::Avalonia.Controls.INameScope nameScope = serviceProvider?.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope;

                global::Avalonia.Controls.StackPanel root = new global::Avalonia.Controls.StackPanel();
                root.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 8d, global::Avalonia.Data.BindingPriority.Template);

                // Section header
                global::Avalonia.Controls.Grid headerGrid = new global::Avalonia.Controls.Grid();
                root.Children.Add(headerGrid);
                headerGrid.SetValue(global::Avalonia.Controls.Grid.ColumnSpacingProperty, 10d, global::Avalonia.Data.BindingPriority.Template);
                headerGrid.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.ShowsHeaderProperty).ProvideValue());

                global::Avalonia.Controls.ColumnDefinition labelColumn = new global::Avalonia.Controls.ColumnDefinition();
                labelColumn.Bind(global::Avalonia.Controls.ColumnDefinition.WidthProperty, global::Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(headerGrid, "SceneSectionLabelWidth"), global::Avalonia.Data.BindingPriority.Template);
                headerGrid.ColumnDefinitions.Add(labelColumn);

                global::Avalonia.Controls.ColumnDefinition actionColumn = new global::Avalonia.Controls.ColumnDefinition();
                actionColumn.SetValue(global::Avalonia.Controls.ColumnDefinition.WidthProperty, new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto), global::Avalonia.Data.BindingPriority.Template);
                headerGrid.ColumnDefinitions.Add(actionColumn);

                global::Avalonia.Controls.ColumnDefinition fillColumn = new global::Avalonia.Controls.ColumnDefinition();
                fillColumn.SetValue(global::Avalonia.Controls.ColumnDefinition.WidthProperty, new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star), global::Avalonia.Data.BindingPriority.Template);
                headerGrid.ColumnDefinitions.Add(fillColumn);

                global::Avalonia.Controls.TextBlock headerText = new global::Avalonia.Controls.TextBlock();
                headerGrid.Children.Add(headerText);
                headerText.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                headerText.Classes.Add("subsection-title");
                headerText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.HeaderProperty).ProvideValue());
                headerText.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                headerText.SetValue(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0d, 0d, 0d, 0d), global::Avalonia.Data.BindingPriority.Template);

                global::Avalonia.Controls.Button headerAction = new global::Avalonia.Controls.Button();
                headerGrid.Children.Add(headerAction);
                headerAction.Name = "PartHeaderAction";
                nameScope?.Register("PartHeaderAction", headerAction);
                headerAction.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                headerAction.Classes.Add("ghost-add");
                headerAction.Classes.Add("section-header-action");
                headerAction.Classes.Add("icon-add-action");
                headerAction.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.ShowsHeaderActionProperty).ProvideValue());
                headerAction.Bind(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.PromptProperty).ProvideValue());
                headerAction.Bind(global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.PromptProperty).ProvideValue());
                headerAction.Content = BuildAddContent();

                // Rows
                global::Avalonia.Controls.Presenters.ContentPresenter rowsPresenter = new global::Avalonia.Controls.Presenters.ContentPresenter();
                root.Children.Add(rowsPresenter);
                rowsPresenter.Name = "PartRows";
                nameScope?.Register("PartRows", rowsPresenter);
                rowsPresenter.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.IsPopulatedProperty).ProvideValue());
                rowsPresenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                rowsPresenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
                rowsPresenter.SetValue(global::Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);

                // Standalone ghost line
                global::Avalonia.Controls.Button ghostLine = new global::Avalonia.Controls.Button();
                root.Children.Add(ghostLine);
                ghostLine.Name = "PartGhostLine";
                nameScope?.Register("PartGhostLine", ghostLine);
                ghostLine.Classes.Add("ghost-add");
                ghostLine.Classes.Add("icon-add-action");
                ghostLine.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.ShowsStandaloneGhostLineProperty).ProvideValue());
                ghostLine.Bind(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.PromptProperty).ProvideValue());
                ghostLine.Bind(global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.PromptProperty).ProvideValue());
                ghostLine.Content = BuildAddContent();

                // Editor card
                global::Avalonia.Controls.Border editorCard = new global::Avalonia.Controls.Border();
                root.Children.Add(editorCard);
                editorCard.Classes.Add("group-box");
                editorCard.Classes.Add("section-editor-card");
                editorCard.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.IsRevealedProperty).ProvideValue());

                global::Avalonia.Controls.StackPanel editorPanel = new global::Avalonia.Controls.StackPanel();
                editorCard.Child = editorPanel;
                editorPanel.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 8d, global::Avalonia.Data.BindingPriority.Template);

                global::Avalonia.Controls.Grid editorHeader = new global::Avalonia.Controls.Grid();
                editorPanel.Children.Add(editorHeader);
                editorHeader.Classes.Add("editor-header");
                global::Avalonia.Controls.ColumnDefinitions editorColumns = new global::Avalonia.Controls.ColumnDefinitions();
                editorColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
                editorColumns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
                editorHeader.ColumnDefinitions = editorColumns;

                global::Avalonia.Controls.TextBlock editorHeaderText = new global::Avalonia.Controls.TextBlock();
                editorHeader.Children.Add(editorHeaderText);
                editorHeaderText.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                editorHeaderText.Classes.Add("header-group");
                editorHeaderText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.EditorHeaderProperty).ProvideValue());

                global::Avalonia.Controls.Button closeTools = new global::Avalonia.Controls.Button();
                editorHeader.Children.Add(closeTools);
                closeTools.Name = "PartCloseTools";
                nameScope?.Register("PartCloseTools", closeTools);
                closeTools.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                closeTools.Classes.Add("row-action");
                closeTools.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Right, global::Avalonia.Data.BindingPriority.Template);
                closeTools.SetValue(global::Avalonia.Controls.Button.IsCancelProperty, true, global::Avalonia.Data.BindingPriority.Template);
                closeTools.SetValue(global::Avalonia.Controls.ToolTip.TipProperty, "Close editor", global::Avalonia.Data.BindingPriority.Template);
                closeTools.SetValue(global::Avalonia.Automation.AutomationProperties.NameProperty, "Close editor", global::Avalonia.Data.BindingPriority.Template);

                Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon dismissIcon = new Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon();
                closeTools.Content = dismissIcon;
                dismissIcon.Bind(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.IconProperty, global::Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(dismissIcon, "IconDismiss"), global::Avalonia.Data.BindingPriority.Template);

                global::Avalonia.Controls.Presenters.ContentPresenter toolsPresenter = new global::Avalonia.Controls.Presenters.ContentPresenter();
                editorPanel.Children.Add(toolsPresenter);
                toolsPresenter.Name = "PartTools";
                nameScope?.Register("PartTools", toolsPresenter);
                toolsPresenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.ToolsProperty).ProvideValue());
                toolsPresenter.SetValue(global::Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);

                return root;
            }

            private static global::Avalonia.Controls.StackPanel BuildAddContent()
            {
                global::Avalonia.Controls.StackPanel content = new global::Avalonia.Controls.StackPanel();
                content.SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                content.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 2d, global::Avalonia.Data.BindingPriority.Template);

                Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon addIcon = new Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon();
                content.Children.Add(addIcon);
                addIcon.Bind(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.IconProperty, global::Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(addIcon, "IconAdd"), global::Avalonia.Data.BindingPriority.Template);
                addIcon.SetValue(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.FontSizeProperty, 12d, global::Avalonia.Data.BindingPriority.Template);

                Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon sectionIcon = new Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon();
                content.Children.Add(sectionIcon);
                sectionIcon.Bind(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.IconProperty, new global::Avalonia.Data.TemplateBinding(Elvoro.AvaloniaUI.Shared.Controls.GhostSection.AddIconProperty).ProvideValue());
                sectionIcon.SetValue(Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon.FontSizeProperty, 12d, global::Avalonia.Data.BindingPriority.Template);

                return content;
            }
        }
    }
}
