using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

/// <summary>
/// One row in the Quick Open picker. <see cref="Kind"/> drives the trailing
/// result-type label and the kind-specific icon. A <c>null</c>
/// <see cref="IconGlyphOverride"/> means "use the kind-specific default".
/// <para>
/// The optional <see cref="IconAsset"/> is the deliberate-icon channel, so
/// any asset becomes addressable by the picker. Resolution precedence in the
/// row view: <see cref="IconAsset"/> → <see cref="IconGlyphOverride"/> plus
/// <see cref="IconWeightOverride"/> → kind default.
/// </para>
/// </summary>
public sealed record QuickOpenResultViewModel(
    Guid Id,
    string Name,
    QuickOpenResultKind Kind,
    string Context,
    Guid? OwnerId = null,
    QuickOpenOwnerKind OwnerKind = QuickOpenOwnerKind.None,
    string? CommandKey = null,
    ImageAsset? IconAsset = null,
    string? IconGlyphOverride = null,
    PhosphorWeight IconWeightOverride = PhosphorWeight.Light,
    string? IconColorHex = null)
{
    /// <summary>Tab-strip-style display label for the kind: "Background note"
    /// / "Scene note" for the note-membership cases, enum name otherwise.</summary>
    public string KindLabel => Kind switch
    {
        QuickOpenResultKind.BackgroundNote => "Background note",
        QuickOpenResultKind.SceneNote => "Scene note",
        _ => Kind.ToString()
    };

    /// <summary>True when this row carries a deliberate <see cref="ImageAsset"/>
    /// icon. It acts as the primary "use the image" switch in the row view.</summary>
    public bool HasIconImage => IconAsset is not null;

    /// <summary>True when this row should render an authored glyph with its
    /// saved tint instead of the default kind/thematic icon preference.</summary>
    public bool HasAuthoredIcon =>
        !HasIconImage && !string.IsNullOrWhiteSpace(IconColorHex);

    /// <summary>
    /// The authored glyph's tint as a brush (the overlay's authored-icon style paints with it);
    /// null when the row has no colour or its hex does not parse.
    /// </summary>
    public Avalonia.Media.IBrush? IconColor =>
        !string.IsNullOrWhiteSpace(IconColorHex) && Avalonia.Media.Color.TryParse(IconColorHex, out var color)
            ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color)
            : null;

    /// <summary>
    /// The Phosphor icon key shown for this kind. The override is honoured by
    /// the row view only when <see cref="HasIconImage"/> is false.
    /// </summary>
    public string Icon => IconGlyphOverride ?? DefaultIcon;

    /// <summary>
    /// The Phosphor weight the row view should paint <see cref="Icon"/> with.
    /// Defaults to <see cref="PhosphorWeight.Light"/>; callers may pick
    /// <see cref="PhosphorWeight.Regular"/> or <see cref="PhosphorWeight.Fill"/>.
    /// </summary>
    public PhosphorWeight IconWeight => IconWeightOverride;

    /// <summary>The kind-specific default Phosphor key, in lower kebab-case.</summary>
    private string DefaultIcon => Kind switch
    {
        QuickOpenResultKind.Scene => "file-text",
        QuickOpenResultKind.Plan => "list-checks",
        QuickOpenResultKind.BackgroundNote => "notebook",
        // Tags are Plan-connective — the
        // kind-specific default tag key reads as Plan-world even though the
        // entity carries no color channel of its own.
        QuickOpenResultKind.Tag => "tag",
        // Trait reveal rows are management-centric, not authored Plan content,
        // so they default to the key glyph.
        QuickOpenResultKind.Trait => "key",
        QuickOpenResultKind.Comment => "chat-circle-text",
        QuickOpenResultKind.SceneNote => "notepad",
        QuickOpenResultKind.Asset => "image",
        QuickOpenResultKind.Command => "terminal-window",
        _ => "magnifying-glass"
    };
}
