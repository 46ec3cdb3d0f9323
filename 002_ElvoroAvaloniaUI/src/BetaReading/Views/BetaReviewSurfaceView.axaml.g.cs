#nullable enable
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class BetaReviewSurfaceView : UserControl
    {
        private static void InitializeComponent(IServiceProvider? serviceProvider, BetaReviewSurfaceView root)
        {
            var nameScope = new NameScope();

            root.Resources.Add("ReviewProseInset", new Thickness(0, 0, 28, 12));
            root.Styles.Add(CreateSharedStyles(serviceProvider));
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("review-blank-optional"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.7) },
            });
            root.Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("metric-chip-blank"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.45) },
            });

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            };
            if (FindStaticResource(root, "ChromeBandGap") is double bandGap)
                layout.RowSpacing = bandGap;
            root.Content = layout;

            // Header row
            var headerRow = new Border { Name = "PartHeaderRow" };
            Grid.SetRow(headerRow, 0);
            nameScope.Register("PartHeaderRow", headerRow);
            headerRow.Classes.Add("group-box");
            ApplyRowPadding(root, headerRow);
            layout.Children.Add(headerRow);

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 8,
            };
            headerRow.Child = headerGrid;

            var closeButton = new Button
            {
                Name = "PartCloseButton",
                VerticalAlignment = VerticalAlignment.Center,
                Content = CreateIcon("IconClose", 12),
            };
            nameScope.Register("PartCloseButton", closeButton);
            Grid.SetColumn(closeButton, 0);
            closeButton.Classes.Add("tool");
            closeButton.Classes.Add("compact-control");
            closeButton.Bind(Button.CommandProperty, new Binding("CloseReviewProjectCommand"));
            ToolTip.SetTip(closeButton, "Close this review package (your progress is saved)");
            AutomationProperties.SetName(closeButton, "Close review package");
            headerGrid.Children.Add(closeButton);

            var titleBar = new EditorTitleBar
            {
                Name = "PartTitleBar",
                VerticalAlignment = VerticalAlignment.Center,
                TitleFontSize = 15,
                TitleMinWidth = 240,
                TitleMaxWidth = 240,
            };
            nameScope.Register("PartTitleBar", titleBar);
            Grid.SetColumn(titleBar, 1);
            headerGrid.Children.Add(titleBar);

            var progressText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(progressText, 2);
            progressText.Bind(TextBlock.TextProperty, new Binding("ReviewPositionText"));
            progressText.Classes.Add("meta");
            headerGrid.Children.Add(progressText);

            var timelinePicker = new ComboBox
            {
                Width = 180,
                VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = "Choose timeline",
                ItemTemplate = new FuncDataTemplate<BetaReviewTimelineChoice>((_, _) => BuildTimelineChoiceItem()),
            };
            Grid.SetColumn(timelinePicker, 4);
            timelinePicker.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleReviewTimelines"));
            timelinePicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewTimelines"));
            timelinePicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedReviewTimeline") { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(timelinePicker, "Review timeline");
            headerGrid.Children.Add(timelinePicker);

            var modeSwitchGroup = new Border { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(modeSwitchGroup, 5);
            modeSwitchGroup.Classes.Add("mode-switch-group");
            headerGrid.Children.Add(modeSwitchGroup);

            var modeSwitchPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
            };
            modeSwitchGroup.Child = modeSwitchPanel;

            var readingModeButton = new ToggleButton
            {
                Name = "PartReadingModeButton",
                Content = "Review",
                CornerRadius = new CornerRadius(5, 0, 0, 5),
            };
            nameScope.Register("PartReadingModeButton", readingModeButton);
            readingModeButton.Classes.Add("tool");
            readingModeButton.Classes.Add("mode-switch");
            ToolTip.SetTip(readingModeButton, "Read the manuscript and answer beside it");
            modeSwitchPanel.Children.Add(readingModeButton);

            var overallModeButton = new ToggleButton
            {
                Name = "PartOverallModeButton",
                Content = "Overall",
                CornerRadius = new CornerRadius(0, 5, 5, 0),
            };
            nameScope.Register("PartOverallModeButton", overallModeButton);
            overallModeButton.Classes.Add("tool");
            overallModeButton.Classes.Add("mode-switch");
            ToolTip.SetTip(overallModeButton, "See your answers and anything still blank");
            modeSwitchPanel.Children.Add(overallModeButton);

            var panelControls = new EditorPanelControlsBar
            {
                Name = "PartPanelControls",
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(panelControls, 6);
            nameScope.Register("PartPanelControls", panelControls);
            headerGrid.Children.Add(panelControls);

            // Reviewed package notice
            var reviewedPackageNotice = new Border();
            Grid.SetRow(reviewedPackageNotice, 1);
            reviewedPackageNotice.Classes.Add("group-box");
            ApplyRowPadding(root, reviewedPackageNotice);
            reviewedPackageNotice.Bind(Visual.IsVisibleProperty, new Binding("ShowResumeReviewHint"));
            layout.Children.Add(reviewedPackageNotice);

            var reviewedPackageGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8,
            };
            reviewedPackageNotice.Child = reviewedPackageGrid;

            var reviewedPackageText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = "Picking up an earlier review? Open the copy you already answered in.",
            };
            reviewedPackageText.Classes.Add("explainer");
            reviewedPackageGrid.Children.Add(reviewedPackageText);

            var chooseReviewedPackageButton = new Button { Content = "Open your reviewed package…" };
            Grid.SetColumn(chooseReviewedPackageButton, 1);
            chooseReviewedPackageButton.Classes.Add("tool");
            chooseReviewedPackageButton.Classes.Add("compact-control");
            chooseReviewedPackageButton.Bind(Button.CommandProperty, new Binding("ImportReviewResponsesCommand"));
            reviewedPackageGrid.Children.Add(chooseReviewedPackageButton);

            var dismissReviewedPackageButton = new Button { Content = CreateIcon("IconClose", 11) };
            Grid.SetColumn(dismissReviewedPackageButton, 2);
            dismissReviewedPackageButton.Classes.Add("tool");
            dismissReviewedPackageButton.Classes.Add("compact-control");
            dismissReviewedPackageButton.Bind(Button.CommandProperty, new Binding("DismissResumeReviewHintCommand"));
            ToolTip.SetTip(dismissReviewedPackageButton, "Dismiss");
            AutomationProperties.SetName(dismissReviewedPackageButton, "Dismiss");
            reviewedPackageGrid.Children.Add(dismissReviewedPackageButton);

            // Local reading notice
            var localReadingNotice = new Border();
            Grid.SetRow(localReadingNotice, 2);
            localReadingNotice.Classes.Add("group-box");
            ApplyRowPadding(root, localReadingNotice);
            localReadingNotice.Bind(Visual.IsVisibleProperty, new Binding("ShowAnnotateReviewHint"));
            layout.Children.Add(localReadingNotice);

            var localReadingGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
            };
            localReadingNotice.Child = localReadingGrid;

            var localReadingText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = "Select any passage to mark it for the author.",
            };
            localReadingText.Classes.Add("explainer");
            localReadingGrid.Children.Add(localReadingText);

            var dismissLocalReadingButton = new Button { Content = CreateIcon("IconClose", 11) };
            Grid.SetColumn(dismissLocalReadingButton, 1);
            dismissLocalReadingButton.Classes.Add("tool");
            dismissLocalReadingButton.Classes.Add("compact-control");
            dismissLocalReadingButton.Bind(Button.CommandProperty, new Binding("DismissAnnotateReviewHintCommand"));
            ToolTip.SetTip(dismissLocalReadingButton, "Dismiss");
            AutomationProperties.SetName(dismissLocalReadingButton, "Dismiss");
            localReadingGrid.Children.Add(dismissLocalReadingButton);

            // Panels surface
            var panels = new EditorPanelSurface { Name = "PartPanels" };
            Grid.SetRow(panels, 3);
            nameScope.Register("PartPanels", panels);
            layout.Children.Add(panels);

            var body = new Panel();
            panels.Body = body;

            var reviewBody = new Border
            {
                Name = "PartReviewBody",
                Padding = new Thickness(24),
            };
            nameScope.Register("PartReviewBody", reviewBody);
            reviewBody.Classes.Add("group-box");
            reviewBody.Bind(Visual.IsVisibleProperty, new Binding("IsReviewReading"));
            body.Children.Add(reviewBody);

            var reviewGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                RowSpacing = 10,
            };
            if (FindStaticResource(root, "ReviewProseInset") is Thickness proseInset)
                reviewGrid.Margin = proseInset;
            reviewBody.Child = reviewGrid;

            var sectionMeta = new TextBlock();
            sectionMeta.Bind(TextBlock.TextProperty, new Binding("SelectedReviewUnit.StoryPath"));
            sectionMeta.Classes.Add("chrome-meta");
            reviewGrid.Children.Add(sectionMeta);

            var sectionTitle = new TextBlock();
            Grid.SetRow(sectionTitle, 1);
            sectionTitle.Bind(TextBlock.TextProperty, new Binding("SelectedReviewUnit.Title"));
            sectionTitle.Classes.Add("header-page");
            reviewGrid.Children.Add(sectionTitle);

            var manuscript = new ProseEditor { Name = "PartManuscript" };
            nameScope.Register("PartManuscript", manuscript);
            Grid.SetRow(manuscript, 2);
            manuscript.Bind(StyledElement.DataContextProperty, new Binding("ReviewManuscript"));
            manuscript.IsReadOnly = true;
            manuscript.ProseFontSize = 16;
            reviewGrid.Children.Add(manuscript);

            // Annotation popup
            var annotatePopup = new Popup
            {
                Name = "PartAnnotatePopup",
                Placement = PlacementMode.Pointer,
                PlacementTarget = reviewBody,
                IsLightDismissEnabled = true,
                WindowManagerAddShadowHint = false,
            };
            nameScope.Register("PartAnnotatePopup", annotatePopup);
            body.Children.Add(annotatePopup);

            var annotatePopupCard = new Border
            {
                Name = "PartAnnotatePopupCard",
                Padding = new Thickness(8),
                MaxWidth = 320,
            };
            nameScope.Register("PartAnnotatePopupCard", annotatePopupCard);
            annotatePopupCard.Classes.Add("group-box");
            annotatePopup.Child = annotatePopupCard;

            var annotateStack = new StackPanel { Spacing = 6 };
            annotatePopupCard.Child = annotateStack;

            var annotatePill = new StackPanel
            {
                Name = "PartAnnotatePill",
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            nameScope.Register("PartAnnotatePill", annotatePill);
            annotateStack.Children.Add(annotatePill);

            var annotateButton = new Button { Name = "PartAnnotateButton" };
            nameScope.Register("PartAnnotateButton", annotateButton);
            annotateButton.Classes.Add("tool");
            annotateButton.Classes.Add("compact-control");
            ToolTip.SetTip(annotateButton, "Mark this passage and say something about it");
            AutomationProperties.SetName(annotateButton, "Annotate selection");
            annotatePill.Children.Add(annotateButton);

            var annotateButtonContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            annotateButtonContent.Children.Add(CreateIcon("IconHighlight", 12));
            annotateButtonContent.Children.Add(new TextBlock { Text = "Annotate" });
            annotateButton.Content = annotateButtonContent;

            var annotateStamps = new StackPanel
            {
                Name = "PartAnnotateStamps",
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameScope.Register("PartAnnotateStamps", annotateStamps);
            annotateStack.Children.Add(annotateStamps);

            var annotateMarkPicker = new StackPanel
            {
                Name = "PartAnnotateMarkPicker",
                Spacing = 2,
                IsVisible = false,
            };
            nameScope.Register("PartAnnotateMarkPicker", annotateMarkPicker);
            annotateStack.Children.Add(annotateMarkPicker);

            var markActionMenu = new StackPanel
            {
                Name = "PartMarkActionMenu",
                Spacing = 2,
                IsVisible = false,
            };
            nameScope.Register("PartMarkActionMenu", markActionMenu);
            annotateStack.Children.Add(markActionMenu);

            var markEditContentButton = new Button
            {
                Name = "PartMarkEditContentButton",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = "Edit content",
            };
            nameScope.Register("PartMarkEditContentButton", markEditContentButton);
            markEditContentButton.Classes.Add("nav-row");
            markActionMenu.Children.Add(markEditContentButton);

            var markAdjustSpanButton = new Button
            {
                Name = "PartMarkAdjustSpanButton",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = "Adjust span",
            };
            nameScope.Register("PartMarkAdjustSpanButton", markAdjustSpanButton);
            markAdjustSpanButton.Classes.Add("nav-row");
            markActionMenu.Children.Add(markAdjustSpanButton);

            var annotateComment = new AnnotationComposerView
            {
                Name = "PartAnnotateComment",
                IsVisible = false,
            };
            nameScope.Register("PartAnnotateComment", annotateComment);
            annotateStack.Children.Add(annotateComment);

            // Overall body
            var overallBody = new ScrollViewer
            {
                Name = "PartOverallBody",
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                AllowAutoHide = false,
            };
            nameScope.Register("PartOverallBody", overallBody);
            overallBody.Bind(Visual.IsVisibleProperty, new Binding("IsReviewOverall"));
            body.Children.Add(overallBody);

            var overallStack = new StackPanel
            {
                Spacing = 14,
                Margin = new Thickness(0, 0, 0, 24),
            };
            overallBody.Content = overallStack;

            var sendBox = new Border { Padding = new Thickness(16) };
            sendBox.Classes.Add("group-box");
            overallStack.Children.Add(sendBox);

            var sendStack = new StackPanel { Spacing = 10 };
            sendBox.Child = sendStack;

            var sendHeader = new TextBlock { Text = "Before you send" };
            sendHeader.Classes.Add("header-section");
            sendStack.Children.Add(sendHeader);

            var overallExplainer = new TextBlock { TextWrapping = TextWrapping.Wrap };
            overallExplainer.Classes.Add("explainer");
            overallExplainer.Bind(TextBlock.TextProperty, new Binding("ReviewValidationSummary"));
            sendStack.Children.Add(overallExplainer);

            var readerName = new TextBox { PlaceholderText = "Your name" };
            readerName.Bind(TextBox.TextProperty, new Binding("ReviewerName") { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(readerName, "Reader name");
            sendStack.Children.Add(readerName);

            var readerNameWarning = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Your name is still blank.",
            };
            readerNameWarning.Classes.Add("meta");
            readerNameWarning.Bind(Visual.IsVisibleProperty, new Binding("IsReaderNameBlank"));
            sendStack.Children.Add(readerNameWarning);

            var globalSendMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
            globalSendMessage.Classes.Add("meta");
            globalSendMessage.Bind(Visual.IsVisibleProperty, new Binding("ReviewStatus") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
            globalSendMessage.Bind(TextBlock.TextProperty, new Binding("ReviewStatus"));
            sendStack.Children.Add(globalSendMessage);

            var sendButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            sendButton.Classes.Add("accent");
            sendButton.Bind(Button.CommandProperty, new Binding("ExportReviewResponsesCommand"));
            sendButton.Bind(ContentControl.ContentProperty, new Binding("ReviewExportLabel"));
            sendStack.Children.Add(sendButton);

            var changedSections = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BetaReviewGapGroupVm>((_, _) => BuildGapGroupItem()),
            };
            changedSections.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewGapGroups"));
            changedSections.Bind(Visual.IsVisibleProperty, new Binding("HasReviewGapGroups"));
            sendStack.Children.Add(changedSections);

            var questionsBox = new Border { Padding = new Thickness(16) };
            questionsBox.Classes.Add("group-box");
            questionsBox.Bind(Visual.IsVisibleProperty, new Binding("HasReviewOverallQuestions"));
            overallStack.Children.Add(questionsBox);

            var questionsStack = new StackPanel { Spacing = 8 };
            questionsBox.Child = questionsStack;

            var questionsHeader = new TextBlock { Text = "Questions about the story" };
            questionsHeader.Classes.Add("header-section");
            questionsStack.Children.Add(questionsHeader);

            var questions = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BetaReviewQuestionVm>((_, _) => BuildQuestionItem()),
            };
            questions.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewOverallQuestions"));
            questionsStack.Children.Add(questions);

            var scorecardGroups = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BetaReviewScorecardGroupVm>((_, _) => BuildScorecardGroupItem()),
            };
            scorecardGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewScorecard"));
            overallStack.Children.Add(scorecardGroups);

            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        private static PhosphorIcon CreateIcon(string iconKey, double fontSize)
        {
            var icon = new PhosphorIcon { FontSize = fontSize };
            icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable(iconKey));
            return icon;
        }

        private static void ApplyRowPadding(BetaReviewSurfaceView root, Border border)
        {
            if (FindStaticResource(root, "ChromeRowPadding") is Thickness padding)
                border.Padding = padding;
        }

        private static object? FindStaticResource(BetaReviewSurfaceView root, string key)
        {
            if (root.TryFindResource(key, out var value))
                return value;
            return Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out value)
                ? value
                : null;
        }
    }
}
