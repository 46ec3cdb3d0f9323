using Elvoro.VisualCore.Effects;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The user's application preferences, kept across projects: shortcuts, appearance, the writing
/// surface, graph tuning, navigation order and the remembered export and beta-sheet choices. A
/// service hands out <see cref="ISettingsService.Current"/> and persists what is applied; editors
/// work on a <see cref="Clone"/>.
/// </summary>
public sealed class UserSettings
{
    // ---- Shortcuts (Avalonia key-gesture strings) ----
    public string UndoGesture { get; set; } = UserSettingsDefaults.UndoGesture;
    public string RedoGesture { get; set; } = UserSettingsDefaults.RedoGesture;
    public string QuickOpenGesture { get; set; } = UserSettingsDefaults.QuickOpenGesture;
    public string ZoomInGesture { get; set; } = UserSettingsDefaults.ZoomInGesture;
    public string ZoomOutGesture { get; set; } = UserSettingsDefaults.ZoomOutGesture;
    public string ResetViewGesture { get; set; } = UserSettingsDefaults.ResetViewGesture;
    public string FitGesture { get; set; } = UserSettingsDefaults.FitGesture;
    public string LinkAnnotateGesture { get; set; } = UserSettingsDefaults.LinkAnnotateGesture;
    public string BoldGesture { get; set; } = UserSettingsDefaults.BoldGesture;
    public string ItalicGesture { get; set; } = UserSettingsDefaults.ItalicGesture;
    public string UnderlineGesture { get; set; } = UserSettingsDefaults.UnderlineGesture;
    public string StrikethroughGesture { get; set; } = UserSettingsDefaults.StrikethroughGesture;
    public string AddCommentGesture { get; set; } = UserSettingsDefaults.AddCommentGesture;

    // ---- Appearance ----
    public AmbientEffectType AmbientEffect { get; set; } = AmbientEffectType.None;

    /// <summary>Strength of the ambient effect, 0 to 1.</summary>
    public double AmbientEffectIntensity { get; set; } = 0.5;

    public CandleLightColor CandleColor { get; set; } = CandleLightColor.Amber;

    /// <summary>The chosen theme's name; empty means the default theme.</summary>
    public string ThemeName { get; set; } = string.Empty;

    /// <summary>The interface font family; empty means the built-in font.</summary>
    public string ApplicationFontFamily { get; set; } = string.Empty;

    public bool AnimationsEnabled { get; set; } = true;
    public bool ShowWorkspaceWordCounts { get; set; } = true;
    public bool ShowCanvasGridDots { get; set; } = true;

    // ---- Graph tuning ----
    public int MaxGraphEdges { get; set; } = 300;
    public double GraphRepulsion { get; set; } = 8000;
    public double GraphClusterCohesion { get; set; } = 0.05;
    public double GraphClusterSeedRadius { get; set; } = 300;
    public double GraphEdgeWeightGamma { get; set; } = 1.0;
    public bool AnimateLinksGraphLayout { get; set; } = true;

    /// <summary>The name of each story-position layer, outermost first (see <see cref="StoryAxisLayerSettings"/>).</summary>
    public List<string> StoryAxisLayerNames { get; set; } = [];

    // ---- Writing surface ----
    /// <summary>The prose font family; empty means the editor's default.</summary>
    public string DraftFontFamily { get; set; } = string.Empty;
    public double DraftFontSize { get; set; } = 16;
    public double DraftLineSpacing { get; set; } = 1.5;
    public bool DraftFirstLineIndent { get; set; }
    public bool DraftTypewriterEnabled { get; set; }

    /// <summary>Width of the focus-mode text column, in pixels.</summary>
    public double DraftFocusMeasure { get; set; } = 720;

    /// <summary>How far focus mode dims what surrounds the text, 0 to 1.</summary>
    public double DraftFocusDim { get; set; } = 0.6;

    /// <summary>Focus-mode column colour as a hex string; empty means the theme's.</summary>
    public string DraftFocusColumnBackground { get; set; } = string.Empty;

    public string DraftFocusEffect { get; set; } = string.Empty;
    public bool DraftCompanionPanelsInline { get; set; } = true;
    public bool DraftCompanionPanelsWindowed { get; set; }
    public string WriterPanelLayout { get; set; } = string.Empty;
    public string WriterPanelBodySide { get; set; } = string.Empty;
    public bool ReviewPanelSplit { get; set; }

    /// <summary>Width of the tag article body, in pixels.</summary>
    public double TagBodyMeasure { get; set; } = 680;

    /// <summary>The chosen companion panels, keyed by subject kind name.</summary>
    public Dictionary<string, string> EditorPanelSelections { get; set; } = [];

    /// <summary>Prose fonts picked lately, most recent first.</summary>
    public List<string> RecentDraftFonts { get; set; } = [];

    // ---- Writing aids ----
    public bool SpellCheckEnabled { get; set; } = true;
    public List<string> UserDictionaryWords { get; set; } = [];
    public bool ScreenplayToolsEnabled { get; set; }
    public bool AutocorrectEnabled { get; set; } = true;
    public bool SmartTypographyEnabled { get; set; } = true;

    // ---- Files ----
    /// <summary>Recently opened project paths, most recent first.</summary>
    public List<string> RecentFiles { get; set; } = [];
    public string? LastProjectPath { get; set; }

    /// <summary>Where backups go; empty means the default folder.</summary>
    public string BackupRoot { get; set; } = string.Empty;

    public ExportSettingsDefaults ExportDefaults { get; set; } = new();

    // ---- Beta reading ----
    public bool BetaReaderSheetIncludeComments { get; set; } = true;
    public bool BetaReaderSheetNudgeUnanswered { get; set; } = true;

    /// <summary>The <see cref="BetaReading.BetaFeedbackSheetUnitKind"/> name of the sheet's rows.</summary>
    public string BetaReaderSheetUnitKind { get; set; } = string.Empty;
    public int BetaReaderSheetFolderDepth { get; set; }
    public double BetaCommentsTreeWidth { get; set; } = 260;

    // ---- Navigation ----
    public List<string> ShellNavigationOrder { get; set; } = [];
    public List<string> ShellHiddenSections { get; set; } = [];
    public List<string> QuickOpenFilters { get; set; } = [];
    public List<string> LibraryNavigationOrder { get; set; } = [];
    public List<string> AnalyticsNavigationOrder { get; set; } = [];

    /// <summary>Dock side names of the docked editors.</summary>
    public string TagPeekDockSide { get; set; } = string.Empty;
    public string SceneEditorDockSide { get; set; } = string.Empty;

    /// <summary>
    /// A copy whose lists, maps and export defaults are its own, so editing the copy never changes
    /// this instance.
    /// </summary>
    public UserSettings Clone()
    {
        var clone = (UserSettings)MemberwiseClone();
        clone.StoryAxisLayerNames = [.. StoryAxisLayerNames];
        clone.EditorPanelSelections = new Dictionary<string, string>(EditorPanelSelections);
        clone.RecentDraftFonts = [.. RecentDraftFonts];
        clone.UserDictionaryWords = [.. UserDictionaryWords];
        clone.RecentFiles = [.. RecentFiles];
        clone.ShellNavigationOrder = [.. ShellNavigationOrder];
        clone.ShellHiddenSections = [.. ShellHiddenSections];
        clone.QuickOpenFilters = [.. QuickOpenFilters];
        clone.LibraryNavigationOrder = [.. LibraryNavigationOrder];
        clone.AnalyticsNavigationOrder = [.. AnalyticsNavigationOrder];
        clone.ExportDefaults = CloneViaJson(ExportDefaults);
        return clone;
    }

    private static T CloneViaJson<T>(T value) where T : class =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;
}
