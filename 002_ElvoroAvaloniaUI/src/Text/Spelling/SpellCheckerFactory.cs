using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Text.Spelling.Engines;
using System;

namespace Elvoro.AvaloniaUI.Text.Spelling;

/// <summary>Builds the spell checker used by the editor.</summary>
public static class SpellCheckerFactory
{
    /// <summary>
    /// Test seam: when set, <see cref="Create"/> returns it verbatim, bypassing the
    /// (expensive, dictionary-loading) engine construction.
    /// </summary>
    internal static ISpellChecker? OverrideForTests { get; set; }

    /// <summary>Engine selection: the bundled Hunspell dictionary, then a null engine. (The
    /// native Windows engine needs the PlatformSpellCheck package, which is not available here.)</summary>
    public static ISpellChecker Create(ISettingsService settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The override also skips wrapping with the whitelist and cache layers.
        if (OverrideForTests is not null)
        {
            return OverrideForTests;
        }

        // Each source returns null when unavailable, so the chain ends at the null engine and
        // never yields null.
        ISpellChecker engine = HunspellSpellChecker.Create()
            ?? (ISpellChecker)NullSpellChecker.Instance;

        // Cache above everything (engine plus dictionary whitelist); the whitelist sits
        // directly over the engine.
        return new CachingSpellChecker(new UserDictionarySpellChecker(engine, settings), settings);
    }
}
