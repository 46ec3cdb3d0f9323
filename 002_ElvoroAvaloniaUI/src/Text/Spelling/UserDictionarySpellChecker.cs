using Elvoro.AppDomain.Settings;
using Elvoro.Core.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.Text.Spelling;

/// <summary>
/// Decorator adding the user dictionary whitelist over any inner checker (Hunspell or
/// native). A word added to the dictionary is always correct and gets no suggestions,
/// regardless of what the engine's own dictionary has to say about it.
/// </summary>
public sealed class UserDictionarySpellChecker : ISpellChecker
{
    private readonly ISpellChecker _inner;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Case-insensitive, so a word whitelisted once matches in any casing.
    /// </summary>
    private readonly HashSet<string> _whitelisted = new(StringComparer.OrdinalIgnoreCase);

    public UserDictionarySpellChecker(ISpellChecker inner, ISettingsService settings)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Seeded from saved settings so previously added words are correct from the start.
        foreach (string word in _settings.Current.UserDictionaryWords)
        {
            Record(word);
        }
        _settings.Changed += OnSettingsChanged;
    }

    public bool IsCorrect(string word) => IsWhitelisted(word) || _inner.IsCorrect(word);

    public IReadOnlyList<string> Suggestions(string word, int max) =>
        IsWhitelisted(word) ? Array.Empty<string>() : _inner.Suggestions(word, max);

    public void AddToUserDictionary(string word)
    {
        // Only entries that trim to exactly one token are accepted; empty text or several words
        // are silently ignored.
        if (!TryValidateEntry(word, out string entry))
        {
            return;
        }

        // Recorded before the duplicate check, so the whitelist holds the word even if settings
        // already list it.
        Record(entry);
        UserSettings settings = _settings.Current;
        if (settings.UserDictionaryWords.Contains(entry, StringComparer.OrdinalIgnoreCase))
        {
            // Otherwise saved; Apply raises Changed, which rebuilds the whitelist from settings.
            return; // Already present: keep the no-op contract without a settings save.
        }

        settings.UserDictionaryWords.Add(entry);
        _settings.Apply(settings);
    }

    internal static bool TryValidateEntry(string value, out string entry)
    {
        ArgumentNullException.ThrowIfNull(value);
        entry = value.Trim();
        using IEnumerator<WordRange> tokens = WordTokenizer.Tokenize(entry).GetEnumerator();
        if (!tokens.MoveNext()) { return false; }
        WordRange token = tokens.Current;
        // The single token must span the whole trimmed entry, so leading or trailing punctuation
        // the tokenizer skips rejects it.
        return token.Start == 0 && token.Length == entry.Length && !tokens.MoveNext();
    }

    public void RemoveFromUserDictionary(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return;
        }

        // The whitelist key is normalized, whereas the settings match below compares the raw word
        // case-insensitively.
        bool whitelistChanged = _whitelisted.Remove(WordTokenizer.NormalizeForLookup(word));
        UserSettings settings = _settings.Current;
        int existing = settings.UserDictionaryWords.FindIndex(
            w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
        if (existing < 0)
        {
            // Applying here raises Changed, which rebuilds the whitelist from settings and
            // restores any entry that is still listed.
            if (whitelistChanged)
            {
                _settings.Apply(settings);
            }

            return;
        }

        settings.UserDictionaryWords.RemoveAt(existing);
        _settings.Apply(settings);
    }

    // Whitelist keys are always stored through WordTokenizer.NormalizeForLookup, so the
    // lookup normalizes the same way to share one key space.
    private bool IsWhitelisted(string? word) => !string.IsNullOrEmpty(word) && _whitelisted.Contains(WordTokenizer.NormalizeForLookup(word));

    private void OnSettingsChanged(UserSettings settings)
    {
        // Rebuilt from scratch, so words removed in settings drop out of the whitelist.
        _whitelisted.Clear();
        foreach (string word in settings.UserDictionaryWords)
        {
            Record(word);
        }
    }

    private void Record(string word) => _whitelisted.Add(WordTokenizer.NormalizeForLookup(word));
}
