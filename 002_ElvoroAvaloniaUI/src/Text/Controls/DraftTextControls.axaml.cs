using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Shared;

namespace Elvoro.AvaloniaUI.Text.Controls;

public partial class DraftTextControls : UserControl
{
    private DraftPaneViewModel? Pane => DataContext as DraftPaneViewModel;
    private readonly SubscriptionBag _subs = new SubscriptionBag();
    private bool _isAttached;


    public DraftTextControls()
    {
        InitializeComponent();

        PartTypography.PropertyChanged += OnTypographyPropertyChanged;
        AttachedToVisualTree += (_, _) =>
        {
            _isAttached = true;
            RefreshLiveSubscription();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _isAttached = false;
            _subs.UnsubscribeAll();
        };
        DataContextChanged += (_, _) => RefreshLiveSubscription();
    }

    private void RefreshLiveSubscription()
    {
        _subs.UnsubscribeAll();
        if (!_isAttached) return;
        if (Pane is not { } pane) return;

        SyncFromSettings(pane);

        _subs.Add(
            subscribe: () => pane.Settings.Changed += OnSettingsChanged,
            unsubscribe: () => pane.Settings.Changed -= OnSettingsChanged);
    }

    private void OnTypographyPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != ProseTypographyControl.SelectedFontFamilyProperty
            && e.Property != ProseTypographyControl.TypographyFontSizeProperty
            && e.Property != ProseTypographyControl.LineSpacingProperty
            && e.Property != ProseTypographyControl.FirstLineIndentProperty
            && e.Property != ProseTypographyControl.TypewriterEnabledProperty)
        {
            return;
        }

        if (Pane is not { } pane) return;

        var s = pane.Settings.Current;
        s.DraftFontFamily = PartTypography.SelectedFontFamily;
        s.DraftFontSize = PartTypography.TypographyFontSize;
        s.DraftLineSpacing = PartTypography.LineSpacing;
        s.DraftFirstLineIndent = PartTypography.FirstLineIndent;
        s.DraftTypewriterEnabled = PartTypography.TypewriterEnabled;
        if (e.Property == ProseTypographyControl.SelectedFontFamilyProperty)
            UserSettingsDefaults.PromoteRecentDraftFont(s, PartTypography.SelectedFontFamily);
        pane.Settings.Apply(s);
    }

    private void OnSettingsChanged(UserSettings _)
    {
        if (Pane is { } pane)
            SyncFromSettings(pane);
    }

    private void SyncFromSettings(DraftPaneViewModel pane)
    {
        PartTypography.PropertyChanged -= OnTypographyPropertyChanged;
        try
        {
            var s = pane.Settings.Current;
            PartTypography.SelectedFontFamily = s.DraftFontFamily;
            PartTypography.RecentFontFamilies = s.RecentDraftFonts;
            PartTypography.TypographyFontSize = s.DraftFontSize;
            PartTypography.LineSpacing = s.DraftLineSpacing;
            PartTypography.FirstLineIndent = s.DraftFirstLineIndent;
            PartTypography.TypewriterEnabled = s.DraftTypewriterEnabled;
            PartTypography.MinimumFontSize = 10;
            PartTypography.MaximumFontSize = 28;
        }
        finally
        {
            PartTypography.PropertyChanged += OnTypographyPropertyChanged;
        }
    }

}
