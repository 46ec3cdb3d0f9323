using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.Text.Spelling.Engines;

/// <summary>
/// Engine delegating to the OS spell checker via <c>PlatformSpellCheck</c>
/// (unsupported on Linux/macOS → caller falls through to Hunspell).
/// </summary>
public sealed class WindowsNativeSpellChecker : ISpellChecker, IDisposable
{
    private readonly PlatformSpellCheck.SpellChecker _checker;

    private WindowsNativeSpellChecker(PlatformSpellCheck.SpellChecker checker) => _checker = checker;

    public static WindowsNativeSpellChecker? TryCreate()
    {
        // Checked first so the platform library is never touched on other systems.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return PlatformSpellCheck.SpellChecker.IsPlatformSupported()
                ? new WindowsNativeSpellChecker(new PlatformSpellCheck.SpellChecker())
                : null;
        }
        catch
        {
            // Any failure during probing or construction means this engine is skipped rather than
            // thrown to the caller.
            return null; // No dictionary available; fall through to Hunspell.
        }
    }

    public bool IsCorrect(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return true;
        }

        // Any reported error range means the word is misspelled.
        try
        {
            // Returning on the first reported error avoids enumerating the rest.
            foreach (PlatformSpellCheck.SpellingError _ in _checker.Check(word))
            {
                return false;
            }

            return true;
        }
        catch
        {
            // A failing native check counts as correct, so engine errors never flag words.
            return true;
        }
    }

    public IReadOnlyList<string> Suggestions(string word, int max)
    {
        try
        {
            return _checker.Suggestions(word).Take(max).ToList();
        }
        catch
        {
            // Failures yield no suggestions instead of an exception.
            return Array.Empty<string>();
        }
    }

    public void AddToUserDictionary(string word)
    {
        try
        {
            _checker.Add(word);
        }
        catch
        {
            // Failures of the native dictionary are ignored; the whitelist in
            // UserDictionarySpellChecker still applies.
        }
    }

    public void RemoveFromUserDictionary(string word) =>
        _ = word; // The native dictionary has no supported removal path; whitelist removal lives in UserDictionarySpellChecker.

    public void Dispose() => _checker.Dispose();
}
