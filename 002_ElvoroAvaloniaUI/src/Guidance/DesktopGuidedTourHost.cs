using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Guidance;

public sealed partial class DesktopGuidedTourHost : UserControl
{
    private const string CreatorTourKey = "Elvoro_Creator";
    private readonly ITourGuideDiscoveryService? _discoveryService;
    private readonly List<DesktopStepResult> _history = [];

    public DesktopGuidedTourHost()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Toggles the search panel and focuses the search box only when the toggle has just made the
    /// panel visible.
    /// </summary>
    private void OnOpenSearchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Search.IsVisible = !Search.IsVisible;
        if (!Search.IsVisible) return;
        var box = this.FindControl<TextBox>("GuideSearchBox");
        box?.Focus();
    }

    private void OnSearchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var query = this.FindControl<TextBox>("GuideSearchBox")?.Text;
        // A blank query, or no discovery service, makes the click do nothing, so no result is
        // added to the history.
        if (string.IsNullOrWhiteSpace(query) || _discoveryService is null)
            return;
        HandleDesktopResult(_discoveryService.Search(new DiscoveryRequest
        {
            Query = query,
            Context = CurrentContext()
        }));
    }

    private static TourOpenContext CurrentContext()
    {
        // Any missing link in the viewer chain leaves EditorId and EditorName null rather than
        // throwing.
        var model = Services.AppServices.Viewer?.Viewport?.Runtime?.Model;
        return new TourOpenContext
        {
            TourKey = ResolveActiveTourKey(),
            EditorId = model?.Id,
            EditorName = model?.Name,
            ActivePanel = "DesignCanvas"
        };
    }

    private static string ResolveActiveTourKey()
    {
        return CreatorTourKey;
    }

    /// <summary>
    /// Every result is recorded before rendering, so RenderStep sees a history count that already
    /// includes this step.
    /// </summary>
    private void HandleDesktopResult(DesktopStepResult result)
    {
        _history.Add(result);
        RenderStep(result.Step);
    }

    private void RenderStep(TourGuideStep step)
    {
        // Falls back from TargetLabel to FieldKey to empty, e.g. TargetLabel null and FieldKey
        // "Name" shows "Name".
        FieldLabel.Text = step.TargetLabel ?? step.FieldKey ?? "";
        Prompt.Text = step.Title ?? "Follow the guide";
        Body.Text = step.Body ?? "";

        // HelpContent wins over HelpTagKey; an empty string still counts as present, but the check
        // below hides the label for it.
        var help = step.HelpContent ?? step.HelpTagKey;
        QuickHelp.Text = help is not null ? $"⚡ {help}" : "";
        QuickHelp.IsVisible = !string.IsNullOrEmpty(help);

        // Inline help and rich content each open a flyout when non-blank, in that order.
        ShowRich(help);
        ShowRich(step.HelpRichContent);

        LocateNote.IsVisible = true;

        Next.Content = step.ActionType switch
        {
            TourGuideStep.ActionHighlight => "Continue →",
            TourGuideStep.ActionInteract => "Done",
            _ => "Next →"
        };

        // Back is enabled only after a second result exists, since the first step has nothing to
        // return to.
        Back.IsEnabled = _history.Count > 1;
    }

    private void ShowRich(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return;

        var help = RichHelpFlyout.Build(content);
        help.MaxWidth = 420;
        Services.GuidanceRichFlyout.Show(help,
            App.ShellChrome?.RootTopLevelForAutomation ?? new Avalonia.Controls.Window());
    }
}
