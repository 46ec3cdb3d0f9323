/*
 * Pairs keys and display text with lists of viewer section kinds, and finds a preset either by key
 * or by an exact set of kinds. Both lookups return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Viewer.Contracts;

namespace Elvoro.AvaloniaUI.Export.ViewModels;

public sealed record ViewerInclusionPreset(string Key, string Name, string Description, IReadOnlyList<ViewerSectionKind> Kinds);

public static class ViewerInclusionPresets
{
    public const string DefaultKey = "everything";
    public const string ProseOnlyKey = "prose";

    /// <summary>
    /// A null or unknown key yields null, although the return type claims non-null.
    /// </summary>
    public static ViewerInclusionPreset Find(string? key) =>
        key is null ? null! : All.FirstOrDefault(preset => preset.Key == key) ?? null!;

    /// <summary>
    /// Which preset (if any) matches exactly this set of kinds.
    /// </summary>
    public static ViewerInclusionPreset Matching(IReadOnlyCollection<ViewerSectionKind> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        // Order and duplicates are ignored, so kinds [A, B, B] match a preset listing [B, A].
        return All.FirstOrDefault(preset => preset.Kinds.ToHashSet().SetEquals(kinds)) ?? null!;
    }

    public static IReadOnlyList<ViewerInclusionPreset> All { get; } =
    [
        new(DefaultKey, "Everything", "The complete project, including your draft comments and per-scene working notes.",
            ViewerArtifactContract.AllSectionKinds),
        new(ProseOnlyKey, "Manuscript prose only", "Just the writing. No library, no planning, no images, no links, no notes. A clean read.",
            ViewerArtifactContract.ProseOnlySectionKinds),
    ];

    /// <summary>
    /// This must stay declared after All, because static initializers run in textual order. Single
    /// throws during type initialization unless exactly one preset has DefaultKey.
    /// </summary>
    public static ViewerInclusionPreset Default { get; } = All.Single(preset => preset.Key == DefaultKey);
}
