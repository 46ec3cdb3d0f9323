using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Formatting;

/// <summary>
/// Session-scoped colour memory for the two valued inline kinds, shared app-wide
/// through <see cref="Instance"/>. Defaults: textcolour → MetroTerracotta,
/// highlight → MetroOchre.
/// </summary>
public sealed class InlineColorMemory
{
    /// <summary>Cap of recently-used colours per kind.</summary>
    public const int RecentCap = 5;

    public static InlineColorMemory Instance { get; } = new();

    private readonly Dictionary<FormatKind, List<string>> _recent = new()
    {
        [FormatKind.TextColor] = ["#C1674B"], // MetroTerracotta
        [FormatKind.Highlight] = ["#9C8A52"], // MetroOchre
    };

    /// <summary>Fires whenever <see cref="RecordUse"/> changes a stored memory.</summary>
    public event Action? Changed;

    /// <summary>
    /// Last-used colour for the kind. <paramref name="kind"/> must be one of the two
    /// valued inline kinds.
    /// </summary>
    public string LastUsed(FormatKind kind) => Recents(kind)[0];

    /// <summary>Recently used colours for the kind, most recent first (≤ 5).</summary>
    public IReadOnlyList<string> Recent(FormatKind kind) => Recents(kind);

    /// <summary>
    /// Records <paramref name="colorHex"/> as most recent for the kind (moves an
    /// existing occurrence to the front, caps the list at five).
    /// </summary>
    public void RecordUse(FormatKind kind, string colorHex)
    {
        ArgumentException.ThrowIfNullOrEmpty(colorHex);
        var list = Recents(kind);
        // Re-recording the current front colour changes nothing, so it returns early and raises no
        // Changed event.
        if (list[0] == colorHex)
            return;
        // Removing first keeps each colour at most once; for example [A, B, C] plus B becomes [B,
        // A, C], not [B, A, B, C].
        list.Remove(colorHex);
        list.Insert(0, colorHex);
        // One insert can only exceed the cap by one, so dropping the oldest tail entry restores at
        // most five.
        if (list.Count > RecentCap)
            list.RemoveAt(list.Count - 1);
        Changed?.Invoke();
    }

    private List<string> Recents(FormatKind kind)
    {
        // Only the two seeded kinds have lists, and those lists never become empty, so index 0 in
        // LastUsed is always present.
        if (!_recent.TryGetValue(kind, out var list))
            throw new ArgumentOutOfRangeException(
                nameof(kind), kind, "Colour memory exists only for the valued inline kinds (TextColor/Highlight).");
        return list;
    }
}
