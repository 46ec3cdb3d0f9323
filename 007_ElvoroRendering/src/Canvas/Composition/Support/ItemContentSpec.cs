using System;
using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// The data an item picture is built from — scene shot, focus header,
/// rationale, belief context, or drift card. Part of the picture key: when
/// edit-free geometry reuses one baked picture for another item, re-baking
/// to learn the content changed would defeat the reuse, so the built
/// picture carries a content signature of this exact spec and a reader
/// re-bakes only on a mismatch. It is also the whole bake surface for the
/// production (non-test) item recorder, so it holds only plain data — the
/// view surface maps its own scene shapes onto <see cref="Slices"/> and its
/// colors onto the float channels at the bake site. Members that do not
/// apply to a role stay at their defaults.
/// </summary>
public readonly record struct ItemContentSpec(
    WorkspacePictureRole Kind,
    float Width,
    float Height,
    float FillR,
    float FillG,
    float FillB,
    float FillA,
    string Text,
    string? Summary,
    float LabelR,
    float LabelG,
    float LabelB,
    float LabelA,
    float FontSize,
    float PadX,
    float PadY,
    float CornerRadius,
    float BandHeight,
    IReadOnlyList<SceneSlice>? Slices = null,
    RgbaColor? Outline = null,
    string? Metadata = null,
    bool? OnScreen = null,
    bool Recycled = false,
    bool IsChoiceFocus = false,
    bool ShowFocusTypeIcon = false)
{
    /// <summary>A plain (non-focus) scene strip picture.</summary>
    public static ItemContentSpec Scene(
        float width, float height, RgbaColor fill, string title, string? summary,
        RgbaColor label, IReadOnlyList<SceneSlice>? slices = null,
        RgbaColor? outline = null, string? metadata = null, bool? onScreen = null,
        bool recycled = false) =>
        new(WorkspacePictureRole.Scene, width, height, fill.R / 255f, fill.G / 255f, fill.B / 255f,
            fill.A / 255f, title, summary, label.R / 255f, label.G / 255f, label.B / 255f, label.A / 255f,
            15, 18, 18, 6, 0, slices, outline, metadata, onScreen, recycled, false, false);

    /// <summary>The compact form (no slices/outline/metadata/role).</summary>
    public static ItemContentSpec Scene(
        float width, float height, RgbaColor fill, string title, RgbaColor label,
        IReadOnlyList<SceneSlice>? slices = null) =>
        Scene(width, height, fill, title, null, label, slices);

    /// <summary>A focus-header picture: a deliberately differentiated band
    /// carrying the artifact concept and, for named types, a template icon.</summary>
    public static ItemContentSpec FocusHeader(
        float width, float height, RgbaColor fill, string concept,
        RgbaColor label, bool isChoice, bool showTypeIcon) =>
        new(WorkspacePictureRole.FocusHeader, width, height, fill.R / 255f, fill.G / 255f, fill.B / 255f,
            fill.A / 255f, concept, null, label.R / 255f, label.G / 255f, label.B / 255f, label.A / 255f,
            24, 6, 6, 0, 48, null, null, null, null, false, isChoice, showTypeIcon);

    /// <summary>A content signature over every member that changes the
    /// built picture's pixels — the cache-coherency key. If two views of
    /// one geometry group pass equal key coordinates but different content
    /// (a screen's strip picture reused for a choice peek's), hashing the
    /// content into the key would re-index the cache and re-bake every
    /// reuse; a signature laid on the built picture lets the reader re-bake
    /// only when it (or the dimensions) actually differ.</summary>
    public long ContentHash()
    {
        // HashCode seeds itself randomly per process, so this signature is only comparable within
        // one run; never persist it or compare it across processes.
        var h = new HashCode();
        // Kind goes in first so a scene and a focus header with equal fields still sign
        // differently, since the two roles bake different layouts.
        h.Add(Kind);
        h.Add(FillR);
        h.Add(FillG);
        h.Add(FillB);
        h.Add(FillA);
        // Text and Summary are hashed by string value, so a freshly built spec with equal strings
        // matches an earlier bake.
        h.Add(Text);
        h.Add(Summary);
        h.Add(LabelR);
        h.Add(LabelG);
        h.Add(LabelB);
        h.Add(LabelA);
        h.Add(FontSize);
        h.Add(PadX);
        h.Add(PadY);
        h.Add(CornerRadius);
        h.Add(BandHeight);
        // Outline is nullable: null and a present color hash differently, so adding or removing an
        // outline forces a re-bake.
        h.Add(Outline);
        h.Add(Metadata);
        // OnScreen is tri-state; null, false and true each give a distinct signature.
        h.Add(OnScreen);
        h.Add(Recycled);
        h.Add(IsChoiceFocus);
        h.Add(ShowFocusTypeIcon);
        // Dimensions: the reader already re-bakes on a dimension mismatch,
        // so folding them in keeps the signature honest about what the
        // picture depends on. (Same dimensions with different geometry does
        // not re-bake — but that is a cache-coherency violation upstream,
        // not a reader concern.)
        h.Add(Width);
        h.Add(Height);
        // Slices are read element by element rather than hashed as a list, because a list hashes
        // by reference and a rebuilt list with equal fractions would otherwise always mismatch.
        var slices = Slices;
        if (slices != null)
        {
            // The count goes in before the fractions so the boundary between lists stays
            // unambiguous, for example one slice (0.2, 0.5) versus two slices sharing those
            // values.
            h.Add(slices.Count);
            for (var i = 0; i < slices.Count; i++)
            {
                h.Add(slices[i].FracLeft);
                h.Add(slices[i].FracRight);
            }
        }
        // The 32-bit result widens to long; the upper bits carry only sign extension, so
        // collisions remain possible and an occasional equal signature over different content goes
        // unbaked.
        return h.ToHashCode();
    }
}
