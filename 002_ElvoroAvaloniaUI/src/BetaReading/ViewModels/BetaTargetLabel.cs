/*
 * Builds location text for a feedback target: the level name, used only for folder targets,
 * followed by the story path segments, all joined with " · ". Full puts the target's title in
 * front of that position.
 */
using System.Collections.Generic;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public static class BetaTargetLabel
{
    /// <summary>
    /// Builds "Level · Part · Scene" from the level name (folders only) and the story path
    /// segments.
    /// </summary>
    public static string Position(BetaFeedbackTargetDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        List<string> parts = [];
        if (descriptor.TargetKind == BetaFeedbackTargetKind.Folder &&
            !string.IsNullOrWhiteSpace(descriptor.LevelName))
        {
            parts.Add(descriptor.LevelName);
        }
        if (!string.IsNullOrWhiteSpace(descriptor.StoryPath))
        {
            // Splits on "/" or " > ", trims each piece and drops empty ones, so "Part One / Scene
            // 2" gives "Part One" and "Scene 2"; "A>B" without spaces stays whole.
            parts.AddRange(descriptor.StoryPath.Split(StoryPathSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        return string.Join(" · ", parts);
    }

    public static string Full(BetaFeedbackTargetDescriptor descriptor)
    {
        string position = Position(descriptor);
        // With no level or path segments, the title stands alone without a trailing separator.
        return position.Length == 0 ? descriptor.Title : $"{descriptor.Title} · {position}";
    }

    private static readonly string[] StoryPathSeparators = ["/", " > "];
}
