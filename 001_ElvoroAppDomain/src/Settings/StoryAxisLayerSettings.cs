using Elvoro.AppDomain.Library.StoryPosition;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The names of the story-position layers (the folder depths of the story root, outermost first),
/// as stored in <see cref="UserSettings.StoryAxisLayerNames"/>.
/// </summary>
public static class StoryAxisLayerSettings
{
    /// <summary>
    /// How many folder layers the story root has: 0 when it holds only scenes, 1 for one level of
    /// folders, and so on.
    /// </summary>
    public static int CountLayers(SceneFolder? root)
    {
        if (root is null)
            return 0;

        int deepest = 0;
        foreach (SceneFolder child in root.Items.Items.OfType<SceneFolder>())
            deepest = Math.Max(deepest, 1 + CountLayers(child));
        return deepest;
    }

    /// <summary>
    /// The stored name for <paramref name="depth"/> when it is set, else the recommended name for a
    /// story with as many layers as names are stored (at least depth + 1).
    /// </summary>
    public static string DisplayName(int depth, IReadOnlyList<string>? names)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(depth);
        if (names is not null && depth < names.Count && !string.IsNullOrWhiteSpace(names[depth]))
            return names[depth].Trim();

        int layerCount = Math.Max(depth + 1, names?.Count ?? 0);
        return UserSettingsDefaults.StoryAxisLayerNameForDepth(depth, layerCount);
    }

    /// <summary>
    /// Exactly <paramref name="layerCount"/> names: stored names are trimmed, and a blank or missing
    /// one becomes the recommended name; names beyond the count are dropped.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string>? names, int layerCount)
    {
        List<string> stored = names?.ToList() ?? [];
        var normalized = new List<string>(Math.Max(0, layerCount));
        for (int depth = 0; depth < layerCount; depth++)
        {
            string? name = depth < stored.Count ? stored[depth]?.Trim() : null;
            normalized.Add(string.IsNullOrWhiteSpace(name)
                ? UserSettingsDefaults.StoryAxisLayerNameForDepth(depth, layerCount)
                : name);
        }

        return normalized;
    }

    /// <summary>
    /// Brings the stored names to the story's current layer count and applies them when that changed
    /// anything.
    /// </summary>
    public static void SyncStoredList(SceneFolder? storyRoot, ISettingsService settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        UserSettings current = settings.Current;
        List<string> normalized = Normalize(current.StoryAxisLayerNames, CountLayers(storyRoot));
        if (normalized.SequenceEqual(current.StoryAxisLayerNames))
            return;

        UserSettings next = current.Clone();
        next.StoryAxisLayerNames = normalized;
        settings.Apply(next);
    }
}
