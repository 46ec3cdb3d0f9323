using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elvoro.AvaloniaUI.Text.Spelling.Engines;

/// <summary>
/// Cross-platform engine backed by the embedded UK English (en_GB) Hunspell dictionary,
/// via <c>WeCantSpell.Hunspell</c>.
/// </summary>
public sealed class HunspellSpellChecker : ISpellChecker
{
    /// <summary>
    /// Both files must be embedded; missing either disables this engine.
    /// </summary>
    private const string DictionaryResourceSuffix = "en_GB.dic";
    private const string AffixResourceSuffix = "en_GB.aff";

    private readonly WeCantSpell.Hunspell.WordList _wordList;

    private HunspellSpellChecker(WeCantSpell.Hunspell.WordList wordList) => _wordList = wordList;

    /// <summary>Loads the embedded dictionary, or returns null when the embedded pair is missing.</summary>
    public static HunspellSpellChecker? Create()
    {
        Assembly assembly = typeof(HunspellSpellChecker).Assembly;
        string? dictionaryName = FindResource(assembly, DictionaryResourceSuffix);
        string? affixName = FindResource(assembly, AffixResourceSuffix);
        // Null lets the factory fall through to the null engine.
        if (dictionaryName is null || affixName is null)
        {
            return null;
        }

        using Stream? dictionaryStream = assembly.GetManifestResourceStream(dictionaryName);
        using Stream? affixStream = assembly.GetManifestResourceStream(affixName);
        if (dictionaryStream is null || affixStream is null)
        {
            return null;
        }

        // Both streams are read here and disposed on return, so the word list must not rely on
        // them afterwards.
        return new HunspellSpellChecker(WeCantSpell.Hunspell.WordList.CreateFromStreams(dictionaryStream, affixStream));
    }

    // Matching by suffix keeps the lookup independent of the resource name's namespace prefix.
    private static string? FindResource(Assembly assembly, string suffix) =>
        assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(suffix, StringComparison.Ordinal));

    /// <summary>
    /// Empty or null words count as correct without consulting the dictionary.
    /// </summary>
    public bool IsCorrect(string word) => string.IsNullOrEmpty(word) || _wordList.Check(word);

    /// <summary>
    /// Take stops the suggestion sequence after max items; max of zero yields an empty list.
    /// </summary>
    public IReadOnlyList<string> Suggestions(string word, int max) =>
        _wordList.Suggest(word).Take(max).ToList();

    /// <summary>
    /// Additions affect only the in-memory word list and are lost when the process ends;
    /// persistence comes from the whitelist in settings.
    /// </summary>
    public void AddToUserDictionary(string word) => _wordList.Add(word);

    public void RemoveFromUserDictionary(string word) => _wordList.Remove(word);
}
