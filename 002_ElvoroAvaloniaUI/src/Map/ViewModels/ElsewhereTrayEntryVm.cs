using System;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Map;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

/// <summary>
/// One Elsewhere-tray row. For an off-the-map member the whole
/// row is a place button (<see cref="PlaceCommand"/> — the id resolves
/// against the map's own registry, which is why the board emits ids, never
/// names); a foreign-type member carries no command and renders as an inert
/// row with its own reason caption.
/// </summary>
public sealed class ElsewhereTrayEntryVm
{
    /// <summary>Builds a tray row from its engine entry and its resolved
    /// subject tag; <paramref name="place"/> (null for the inert
    /// foreign-type rows) places the member at one of the map's own
    /// location tags — the host injects the command-execute delegate.</summary>
    public ElsewhereTrayEntryVm(MapTimelineElsewhereEntry entry, BaseTag subject, Action<TagId>? place, string kindName = "")
    {
        // Only the subject is checked here; the marker, id and name all come from it, so a null
        // must fail before any of them.
        ArgumentNullException.ThrowIfNull(subject);

        SubjectId = subject.Id;

        // One derivation with the map's own markers (Shared/Media/TagMarker.cs).
        var marker = TagMarker.From(subject, TagBrush.DefaultFallback, "?");
        Name = marker.Name;
        MarkerBrush = marker.Brush;
        MarkerImage = marker.Image;
        Initial = marker.Initial;
        MarkerGlyph = marker.Glyph;
        MarkerGlyphWeight = marker.GlyphWeight;

        // A row is placeable only when both hold: an unplaced-on-this-map reason and a host
        // delegate. An off-the-map row never gets a command even if a delegate is passed.
        var canPlace = entry.Reason == MapTimelineElsewhereReason.UnplacedOnActiveMap && place is not null;

        // Scene title wins, then the connect reason, then the plain fallback; an empty string
        // counts as absent, e.g. a blank title with reason "met at the gate" gives "\"met at the
        // gate\"".
        var where = entry.SceneTitle.Length > 0
            ? $"\"{entry.SceneTitle}\""
            : entry.ConnectReason.Length > 0
                ? $"\"{entry.ConnectReason}\""
                : "the story";

        // Both switches throw on any reason beyond the two handled, so a new engine reason fails
        // at construction rather than showing a blank caption.
        ReasonText = entry.Reason switch
        {
            MapTimelineElsewhereReason.UnplacedOnActiveMap => $"at {entry.LocationName} (not on this map)",
            MapTimelineElsewhereReason.OffTheMap => $"Off the map · {kindName}",
            _ => throw new ArgumentOutOfRangeException(nameof(entry), entry.Reason, "Unhandled elsewhere reason."),
        };
        Tooltip = entry.Reason switch
        {
            MapTimelineElsewhereReason.UnplacedOnActiveMap => $"Click to place \"{entry.LocationName}\" on this map",
            MapTimelineElsewhereReason.OffTheMap => $"{kindName} · {where}, and no later located beat has re-placed {Name}",
            _ => throw new ArgumentOutOfRangeException(nameof(entry), entry.Reason, "Unhandled elsewhere reason."),
        };
        // The lambda captures the entry and reads its location id when clicked, not now; the
        // null-forgiving operator holds because canPlace already required a delegate.
        PlaceCommand = canPlace
            // The engine's resource pair is Int32; this map (Core TagId) wraps
            // at the point of use — no engine type leaks into the view.
            ? new RelayCommand(() => place!(new TagId(entry.LocationTagId.Value)))
            : null;
    }

    /// <summary>The foreign member's id — the click-to-focus target (the map's
    /// tag-selection channel resolves which flyout opens).</summary>
    public TagId SubjectId { get; }

    /// <summary>The member's marker name.</summary>
    public string Name { get; }

    /// <summary>The marker fallback brush, the member tag type's color in the map's loop.</summary>
    public Avalonia.Media.IBrush MarkerBrush { get; }

    /// <summary>The tag's own icon, when set — same own→type→initial ladder as the member markers.</summary>
    public Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? MarkerImage { get; }

    /// <summary>The marker fallback letter, the tag type name's first character upper-cased.</summary>
    public string Initial { get; }

    /// <summary>The viewbox-relative Phosphor path of the glyph fallback, when the member's tag or its type has an authored glyph.</summary>
    public string? MarkerGlyph { get; }

    /// <summary>The glyph fallback's weight; the view tints its Fill on a CURRENT draw inside the solid circle.</summary>
    public Elvoro.Rendering.Media.Phosphor.PhosphorWeight MarkerGlyphWeight { get; }

    /// <summary>The row's reason caption, e.g. <c>"at First Spire Library (not on this map)"</c>.</summary>
    public string ReasonText { get; }

    /// <summary>A place-free row's tooltip explaining why there is no button;
    /// the placeable rows' tooltip is their own invitation.</summary>
    public string Tooltip { get; }

    /// <summary>The place-this-member button command;
    /// null for the inert foreign-type rows.</summary>
    public RelayCommand? PlaceCommand { get; }

    /// <summary>True for a clickable off-the-map row — the style's pointer/blue-wash gate.</summary>
    public bool CanPlace => PlaceCommand is not null;
}
