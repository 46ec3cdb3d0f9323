/*
 * Builds a picker catalogue of Phosphor glyph names from the curated Candidates table, keeping
 * only names that PhosphorGlyphs.Exists accepts and dropping any group left empty. AllGroups is
 * built once from Build, and AllEntries flattens it in group order; Find and Search both read
 * AllEntries. Search puts curated matches first, then appends uncurated font names that contain
 * the term. Static initializers run in textual order, so Candidates must stay declared above
 * AllGroups, and AllGroups above AllEntries, or Build and the flattening would read null.
 */
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>A curated Phosphor set for tags — characters, places, factions, props — so the glyph picker shows
/// story-relevant icons instead of the library's full set. Grouped for the picker, flattened for
/// search; every name is verified against the bundled font, so the catalogue can never offer a missing glyph.</summary>
public static class TagGlyphCatalog
{
    /// <summary>
    /// RailIcon and Blurb are copied through unchanged; only the names in Entries are filtered
    /// against the font.
    /// </summary>
    public sealed record GlyphGroup(string Title, string RailIcon, string Blurb,
        IReadOnlyList<GlyphEntry> Entries);

    /// <summary>
    /// Key is the font's glyph name; DisplayName is derived from it by Humanize.
    /// </summary>
    public sealed record GlyphEntry(string Key, string DisplayName);

    /// <summary>The curated groups; names the font lacks are dropped when the groups are built.</summary>
    private static readonly (string Title, string RailIcon, string Blurb, string[] Entries)[] Candidates =
    {
        ("Characters", "user", "The cast: who a tag stands for, living or otherwise.",
            new[] {
                "user", "users-three", "user-focus", "baby", "student", "brain", "eye",
                "person-simple-walk", "mask-happy", "mask-sad", "detective", "ghost", "skull",
                "hand-heart", "handshake", "footprints" }),
        ("Roles & Factions", "crown", "Houses, orders and offices: who answers to whom.",
            new[] {
                "crown", "crown-simple", "crown-cross", "seal", "medal", "trophy", "shield",
                "shield-check", "shield-warning", "sword", "knife", "gavel", "scales",
                "flag-banner", "flag-pennant" }),
        ("Creatures", "paw-print", "Beasts, familiars and wildlife: mounts to monsters.",
            new[] {
                "paw-print", "horse", "dog", "cat", "rabbit", "cow", "bird", "fish", "shrimp",
                "butterfly", "bug", "feather", "bone", "egg" }),
        ("Places", "map-pin", "The map: settlements, thresholds and the ways between.",
            new[] {
                "castle-turret", "buildings", "house-line", "barn", "church", "tent", "campfire",
                "door", "door-open", "bridge", "wall", "path", "signpost", "map-pin",
                "map-trifold", "compass", "globe-hemisphere-west", "lighthouse", "anchor",
                "sailboat" }),
        ("Items & Relics", "key", "Objects that carry plot: keys, tomes, spoils, tools.",
            new[] {
                "key", "lock-key", "book", "book-open", "book-bookmark", "scroll", "magic-wand",
                "flask", "test-tube", "coins", "diamond", "treasure-chest", "gift", "package",
                "backpack", "hammer", "wrench", "lamp", "cards", "eyeglasses", "wine", "beer-stein",
                "coffee" }),
        ("Nature & Sky", "sun", "Weather, season and sky: the world's own turning.",
            new[] {
                "sun", "sun-horizon", "moon", "moon-stars", "planet", "cloud", "cloud-lightning",
                "lightning", "rainbow", "snowflake", "drop", "waves", "wind", "fire", "mountains",
                "tree", "tree-evergreen", "cactus", "leaf", "plant", "flower", "flower-lotus" }),
        ("Time & Memory", "hourglass", "Chronology and recollection: deadlines, flashbacks, cycles.",
            new[] {
                "hourglass", "hourglass-simple", "clock", "clock-countdown", "clock-clockwise",
                "clock-counter-clockwise", "timer", "alarm", "calendar-blank", "archive", "spiral",
                "infinity" }),
        ("Craft & Prose", "pen-nib", "The desk: drafts, notes, dialogue and revision.",
            new[] {
                "pen-nib", "pen", "pen-nib-straight", "pencil", "note-pencil", "notebook",
                "article", "text-columns", "text-aa", "list-bullets", "quotes", "chat-circle",
                "chats-circle", "highlighter", "scissors", "sketch-logo" }),
        ("Story Markers", "sparkle", "Beats and themes: turning points and open threads.",
            new[] {
                "heart", "heart-break", "star", "star-four", "sparkle", "shooting-star", "confetti",
                "flag", "bookmark-simple", "tag", "bell", "crosshair", "target", "lightbulb",
                "question", "warning", "puzzle-piece", "link", "tree-structure", "arrows-split",
                "eye-closed", "yin-yang" }),
    };

    public static IReadOnlyList<GlyphGroup> AllGroups { get; } = Build();

    public static IReadOnlyList<GlyphEntry> AllEntries { get; } =
        AllGroups.SelectMany(group => group.Entries).ToList();

    /// <summary>
    /// Matching is exact and ordinal, so "Pen" or " pen" finds nothing. If a key appears in more
    /// than one group, the first in AllEntries wins.
    /// </summary>
    public static GlyphEntry? Find(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        return AllEntries.FirstOrDefault(entry => string.Equals(entry.Key, key, StringComparison.Ordinal));
    }

    /// <summary>Curated matches first, then any other Phosphor name containing the term — "alarm" and "alarm-fill"
    /// both surface, and the long tail stays one search away for whoever knows exactly what they want.</summary>
    public static IReadOnlyList<GlyphEntry> Search(string term, int limit = 240)
    {
        // A blank or null term returns an empty list instead of matching every name.
        if (string.IsNullOrWhiteSpace(term)) return Array.Empty<GlyphEntry>();
        string needle = term.Trim();
        // Matching the display name lets spaced input work: "pen nib" misses the key "pen-nib" but
        // matches "Pen Nib". Both checks ignore case.
        List<GlyphEntry> curated = AllEntries
            .Where(entry => Contains(entry.Key, needle) || Contains(entry.DisplayName, needle))
            .ToList();

        // Holds curated keys so the font-wide pass below does not list them a second time.
        HashSet<string> seen = curated.Select(entry => entry.Key)
            .ToHashSet(StringComparer.Ordinal);
        // The long tail matches on the raw name only and is sorted ordinally, so its order is
        // stable for a given font.
        IEnumerable<GlyphEntry> byName = PhosphorGlyphs.Names
            .Where(name => !seen.Contains(name) && Contains(name, needle))
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(name => new GlyphEntry(name, Humanize(name)));

        // The limit is applied after concatenation, so curated matches are kept first and only the
        // tail is cut. A limit of 0 yields an empty list.
        return curated.Concat(byName).Take(limit).ToList();
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<GlyphGroup> Build()
    {
        var groups = new List<GlyphGroup>(Candidates.Length);
        // Groups keep the order of Candidates, and entries keep their listed order, which sets the
        // order of both the picker and AllEntries.
        foreach ((string title, string icon, string blurb, string[] names) in Candidates)
        {
            var entries = new List<GlyphEntry>(names.Length);
            foreach (string name in names)
            {
                // Names the bundled font lacks are skipped here, so no entry can point to a
                // missing glyph.
                if (PhosphorGlyphs.Exists(name))
                    entries.Add(new GlyphEntry(name, Humanize(name)));
            }

            // A group whose names are all missing is left out entirely, so the picker never shows
            // an empty section.
            if (entries.Count > 0) groups.Add(new GlyphGroup(title, icon, blurb, entries));
        }

        return groups;
    }

    /// <summary>"pen-nib-straight" → "Pen Nib Straight".</summary>
    private static string Humanize(string kebab)
    {
        // RemoveEmptyEntries means each part has at least one character, so word[0] below is safe.
        // Doubled or trailing hyphens collapse, and an empty name yields an empty string.
        string[] parts = kebab.Split('-', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string word = parts[i];
            // Only the first letter is upper-cased; the rest is kept as it is, e.g.
            // "globe-hemisphere-west" becomes "Globe Hemisphere West".
            parts[i] = char.ToUpperInvariant(word[0]) + word[1..];
        }

        return string.Join(' ', parts);
    }
}
