using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Beats;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Beats.Glyph;
using Elvoro.Core.CommandCore;
using Elvoro.VisualCore.Color;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

/// <summary>
/// A marker's properties while selected in a Library or Inspector section — Name and
/// Color as inline self-committing editors, with a desktop color wheel behind the
/// picker button, plus the marker's icon (image asset or glyph with weight and tint).
/// Commits the in-flight text box captured on Teardown (so the editor never silently
/// loses the last keystroke if the user clicks away without blurring).
/// </summary>
public partial class MarkerEditorViewModel : DockedEditorViewModelBase, ICommittable
{
    private const string DefaultWeight = "Regular";

    private readonly Marker _key;

    private readonly LibraryViewModel _library;
    [ObservableProperty] private string _colorHex;
    /// <summary>
    /// Glyph weight picker value, seeded from <see cref="Marker.IconWeight"/> (or the default
    /// weight when the marker stores none); changing it re-applies the weight to a glyph icon.
    /// </summary>
    [ObservableProperty] private string _iconWeight;
    [ObservableProperty] private string _name;

    /// <inheritdoc />
    public MarkerEditorViewModel(LibraryViewModel library, Marker key)
    {
        _library = library;
        _key = key;
        _name = key.Name;
        _colorHex = key.ColorHex;
        // A blank or missing stored weight shows as "Regular", the same default the rest of this
        // editor uses.
        _iconWeight = string.IsNullOrWhiteSpace(key.IconWeight) ? DefaultWeight : key.IconWeight!;
    }

    /// <inheritdoc />
    public override Guid Id => _key.Id.Value;

    /// <inheritdoc />
    public void CommitAllEdits()
    {
        // Runs on teardown so a name or color still in its box is applied even without a blur or
        // Enter.
        ApplyName();
        ApplyColor();
    }

    /// <inheritdoc />
    protected override void Execute(Command command)
    {
        _library.Execute(command);
    }

    /// <inheritdoc />
    public override void RefreshFromDomain()
    {
        // The key may have been renamed, recoloured, or its icon changed underneath
        // the OPEN editor; it must reflect the domain's answer, never a stale one.
        Name = _key.Name;
        ColorHex = _key.ColorHex;
        SetIconWeightFromDomain();
        // The marker's color feeds EffectiveIconColorHex through the complement, so a recolor
        // elsewhere also has to refresh the glyph preview.
        RaiseIconPreviewChanged();
    }

    // ===== Controls (apply on commit, not per keystroke) =====

    // The rename-on-commit rule for the inline Name box (XAML — tab blur / Enter).
    [RelayCommand]
    private void ApplyName()
    {
        Commit(Name, _key.Name, () =>
            new RenameMarkerCommand(_library.Manager.MarkerRegistry, _key, Name));
    }

    // The recolor-on-commit rule for the hex box (XAML) and for the picked swatch.
    [RelayCommand]
    private void ApplyColor()
    {
        // Hex case is ignored, so "#ff0000" after "#FF0000" issues no command and adds no undo
        // step.
        if (string.Equals(ColorHex, _key.ColorHex, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _library.Execute(new RecolorMarkerCommand(_library.Manager.MarkerRegistry, _key, ColorHex));
    }

    [RelayCommand]
    private Task PickColor()
    {
        return RunColorPickerAsync(ColorHex, hex =>
        {
            ColorHex = hex;
            // The picked swatch is applied right away, not left waiting for a commit on the hex
            // box.
            ApplyColor();
        });
    }

    /// <summary>Opens the icon picker with a seed color and weight; returns the pick, or null when dismissed.</summary>
    public Func<string?, string?, Task<AssetPick?>>? IconPicker { get; set; }

    /// <summary>The glyph weight options, lightest → darkest.</summary>
    public IReadOnlyList<string> WeightOptions { get; } = ["Thin", "Light", "Regular", "Bold", "Fill"];

    /// <summary>Binds the marker's icon color chip in the XAML; recolors the glyph icon.</summary>
    [RelayCommand]
    private Task PickIconColor()
    {
        return RunColorPickerAsync(EffectiveIconColorHex, hex =>
        {
            // Keeps the current glyph and weight and changes only the tone.
            Execute(new SetMarkerGlyphCommand(Registry, _key, _key.IconGlyph, _key.IconWeight, hex));
            RaiseIconPreviewChanged();
        });
    }

    /// <summary>The marker registry the icon commands act on.</summary>
    private MarkerRegistry Registry => _library.Manager.MarkerRegistry;

    /// <summary>Binds the marker's "+ Icon" button.</summary>
    [RelayCommand]
    private async Task PickIcon()
    {
        if (IconPicker is null)
            return;
        string seedColorHex = EffectiveIconColorHex;
        var result = await IconPicker(seedColorHex, IconWeight);
        if (result is null)
            return;
        // Once the library is no longer live, the pick is dropped instead of running commands
        // against it.
        if (!_library.IsLive)
            return; // the picker was dismissed by a reload while it was open.

        if (result.Asset is { } asset)
        {
            Execute(new SetMarkerIconAssetCommand(Registry, _key, asset.Id, _library.Definitions.FindImageAsset));
        }
        else if (result.GlyphKey is { } glyphKey)
        {
            // Converts "Regular" to null, matching OnIconWeightChanged, so both paths store the
            // default weight the same way.
            string? weight = string.Equals(result.GlyphWeight, DefaultWeight, StringComparison.Ordinal)
                ? null : result.GlyphWeight;
            // Prefers the tone chosen in the picker; with none, it keeps the tone that was offered
            // as the seed.
            string colorHex = result.GlyphColorHex ?? seedColorHex; // the picker's own swatch, or the current tone.
            Execute(new SetMarkerGlyphCommand(Registry, _key, glyphKey, weight, colorHex));
        }
        // The command may have changed the weight or removed a glyph, so the picker and previews
        // are reseeded from the marker.
        SetIconWeightFromDomain();
        RaiseIconPreviewChanged();
    }

    /// <summary>The marker's image-asset icon, or null when it has none.</summary>
    public IImage? IconPreviewImage => _key.IconAsset is { } asset ? AssetImageSource.For(asset) : null;

    /// <summary>The marker's glyph icon, drawn in its effective color and weight.</summary>
    public IImage? IconPreviewGlyph => PhosphorGlyphs.Image(_key.IconGlyph, TagBrush.FromHex(EffectiveIconColorHex), PhosphorGlyphs.ParseWeight(_key.IconWeight));

    /// <summary>Whether the marker's icon is a glyph (shows the weight and icon color rows).</summary>
    public bool HasGlyphIcon => !string.IsNullOrEmpty(_key.IconGlyph);

    /// <summary>Whether the marker has neither an image asset nor a glyph icon, so the "+ Icon" button shows.</summary>
    public bool HasNoIcon => _key.IconAsset == null && string.IsNullOrEmpty(_key.IconGlyph);

    /// <summary>The glyph icon's stored tone, else the complement of the marker's color, else the marker's color itself.</summary>
    public string EffectiveIconColorHex => _key.IconColorHex
        ?? ColorComplement.HexOf(_key.ColorHex)
        ?? _key.ColorHex;

    /// <summary>
    /// Reseeds <see cref="IconWeight"/> from the marker without issuing a command.
    /// </summary>
    private void SetIconWeightFromDomain()
    {
        // Writes the backing field, not IconWeight, so OnIconWeightChanged does not run and no
        // command is issued; the change is then raised by hand for the picker.
        _iconWeight = string.IsNullOrWhiteSpace(_key.IconWeight) ? DefaultWeight : _key.IconWeight!;
        OnPropertyChanged(nameof(IconWeight));
    }

    /// <summary>Applies a picked weight to the marker's glyph icon.</summary>
    [TeardownEchoSafe]
    partial void OnIconWeightChanged(string value)
    {
        if (!HasGlyphIcon)
        {
            // The picker can still move while there is no glyph; the value just stays local until
            // a glyph exists.
            return; // the weight only applies to a glyph — nothing to apply until there is one.
        }

        // "Regular" is the storage's absent-tag fallback, so writing it stores the same as null.
        string? weight = string.Equals(value, DefaultWeight, StringComparison.Ordinal) ? null : value;
        // Keeps the current glyph and tone and replaces only the weight; the tone passed is the
        // stored one, which may be null, not the effective one.
        Execute(new SetMarkerGlyphCommand(Registry, _key, _key.IconGlyph, weight, _key.IconColorHex));
        OnPropertyChanged(nameof(IconPreviewGlyph));
    }
    private void RaiseIconPreviewChanged()
    {
        // These all read the marker directly, so they change only when raised together after any
        // icon or color change.
        OnPropertyChanged(nameof(IconPreviewImage));
        OnPropertyChanged(nameof(IconPreviewGlyph));
        OnPropertyChanged(nameof(EffectiveIconColorHex));
        OnPropertyChanged(nameof(HasNoIcon));
        OnPropertyChanged(nameof(HasGlyphIcon));
    }

}
