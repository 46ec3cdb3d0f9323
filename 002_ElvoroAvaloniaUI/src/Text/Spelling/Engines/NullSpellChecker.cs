using System;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Text.Spelling.Engines;

/// <summary>
/// Fallback engine when no dictionary source is available: nothing registers as incorrect
/// and no suggestions exist.
/// </summary>
public sealed class NullSpellChecker : ISpellChecker
{
    /// <summary>Shared stateless instance.</summary>
    public static readonly NullSpellChecker Instance = new();

    private NullSpellChecker()
    {
    }

    /// <summary>
    /// Every word is correct, so no text is ever flagged.
    /// </summary>
    public bool IsCorrect(string word) => true;

    /// <summary>
    /// A shared empty array; callers must not rely on getting a new list.
    /// </summary>
    public IReadOnlyList<string> Suggestions(string word, int max) => Array.Empty<string>();

    public void AddToUserDictionary(string word)
    {
        // The null engine has no dictionary to persist anything against.
    }

    public void RemoveFromUserDictionary(string word)
    {
        // The null engine has no dictionary to persist anything against.
    }
}
