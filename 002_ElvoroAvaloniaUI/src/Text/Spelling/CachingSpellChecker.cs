using System;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Text.Spelling;

/// <summary>
/// Bounded verdict cache around any <see cref="ISpellChecker"/>. The cache holds <em>all</em>
/// verdicts, not just errors, so words already checked are not re-run through the engine.
/// </summary>
/// <remarks>
/// The cache is cleared when it reaches its bound, when the settings change, and around
/// every user dictionary change.
/// </remarks>
public sealed class CachingSpellChecker : ISpellChecker
{
    /// <summary>
    /// Once this many verdicts are held, the whole cache is dropped rather than evicting single
    /// entries.
    /// </summary>
    private const int MaxCachedWords = 5_000;

    private readonly ISpellChecker _inner;
    /// <summary>
    /// Ordinal keys: words differing only in case are cached and checked separately.
    /// </summary>
    private readonly Dictionary<string, bool> _correctnessCache = new(StringComparer.Ordinal);

    public CachingSpellChecker(ISpellChecker inner, AppDomain.Settings.ISettingsService? settings = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        if (settings is not null)
        {
            settings.Changed += OnSettingsChanged;
        }
    }

    public bool IsCorrect(string word)
    {
        // Cached verdicts are returned without consulting the inner checker, so anything that
        // changes correctness must clear the cache.
        if (_correctnessCache.TryGetValue(word, out bool cached))
        {
            return cached;
        }

        bool correct = _inner.IsCorrect(word);
        // The clear happens before the insert, so the cache holds at most MaxCachedWords entries.
        if (_correctnessCache.Count >= MaxCachedWords)
        {
            _correctnessCache.Clear();
        }

        _correctnessCache[word] = correct;
        return correct;
    }

    // Suggestions are not cached.
    public IReadOnlyList<string> Suggestions(string word, int max) => _inner.Suggestions(word, max);

    public void AddToUserDictionary(string word)
    {
        // A changed dictionary must take effect on the very next check.
        _correctnessCache.Clear();
        _inner.AddToUserDictionary(word);
        // Cleared again after the inner call, so no verdict computed while the dictionary was
        // changing survives.
        _correctnessCache.Clear();
    }

    public void RemoveFromUserDictionary(string word)
    {
        _correctnessCache.Clear();
        _inner.RemoveFromUserDictionary(word);
        _correctnessCache.Clear();
    }

    /// <summary>
    /// Settings can change the user dictionary, which changes verdicts below this cache.
    /// </summary>
    private void OnSettingsChanged(AppDomain.Settings.UserSettings _) => _correctnessCache.Clear();
}
