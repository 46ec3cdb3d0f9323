using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>One writer-added dictionary word — a row with a remove verb for the ⚙ Settings → Writing page's list.</summary>
/// <param name="Word">The word text shown in the row.</param>
/// <param name="RemoveCommand">Optional — when supplied the row renders a right-aligned remove verb. Host-level words pass null.</param>
public sealed record DictionaryWordRowVm(string Word, IRelayCommand? RemoveCommand = null);

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's [ObservableProperty] turns each underscored field into a public property that
    /// raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _animationsEnabled = true;

    [ObservableProperty]
    private bool _showWorkspaceWordCounts;

    public string AppearanceDescription { get; private set; } = "";

    /// <summary>
    /// Copied once at construction, so the list stays fixed while this view model lives.
    /// </summary>
    public IReadOnlyList<ThemeDefinition> AvailableThemes { get; } = ThemeRegistry.All.ToList();

    [ObservableProperty]
    private ThemeDefinition? _selectedTheme;

    /// <summary>
    /// Recomputed on each read; without a selected theme it shows DefaultBackdropTitle.
    /// </summary>
    public string BackdropDescription => SelectedTheme?.BackdropCatalogDescription ?? DefaultBackdropTitle;

    /// <summary>
    /// Taken once from BackdropRegistry.Descriptors at construction, in the registry's order.
    /// </summary>
    public IReadOnlyList<string> EffectNames { get; } =
        BackdropRegistry.Descriptors.Select(d => d.Name).ToList();

    [ObservableProperty]
    private int _selectedEffectIndex;

    [ObservableProperty]
    private double _effectIntensity = 0.5;

    /// <summary>
    /// Scales the value by 100 and rounds to an integer before formatting, so 0.5 shows as "50%" and
    /// 0.524 as "52%".
    /// </summary>
    public string EffectIntensityDisplay => $"{(int)Math.Round(EffectIntensity * 100):F0}%";

    [ObservableProperty]
    private string? _applicationFontFamily;

    /// <summary>The font family the ⚙ Settings → Writing page's draft font controls edit.</summary>
    [ObservableProperty]
    private string? _draftFontFamily;

    /// <summary>Families recently chosen across ⚙ Settings → Writing's draft font pickers, newest first.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _recentDraftFontFamilies = [];

    /// <summary>
    /// Slider bounds come from DraftFonts, so the range and the default size share one source.
    /// </summary>
    public double DraftFontSizeMin => DraftFonts.SizeMin;

    public double DraftFontSizeMax => DraftFonts.SizeMax;

    [ObservableProperty]
    private double _draftFontSize = DraftFonts.DefaultSize;

    /// <summary>
    /// Shows no decimals, so 12.6 shows as "13".
    /// </summary>
    public string DraftFontSizeDisplay => $"{DraftFontSize:F0}";

    /// <summary>The ⚙ Settings → Writing autocorrect switch (default on).</summary>
    [ObservableProperty]
    private bool _autocorrectEnabled = true;

    /// <summary>The ⚙ Settings → Writing dictionary input — the verb row's text box.</summary>
    [ObservableProperty]
    private string _newDictionaryWord = "";

    /// <summary>
    /// Set only in the constructor, since it has no setter.
    /// </summary>
    public IRelayCommand AddDictionaryWordCommand { get; }

    /// <summary>The writer-added words the ⚙ Settings → Writing page lists; removable per-word through the row's remove verb.</summary>
    public ObservableCollection<DictionaryWordRowVm> DictionaryWords { get; } = [];

    /// <summary>The ⚙ Settings → Writing screenplay checker switch.</summary>
    [ObservableProperty]
    private bool _screenplayToolsEnabled;
}
