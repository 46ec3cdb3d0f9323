/*
 * Defines a spell checker that judges a word, returns at most max suggestions and adds or removes
 * words in a user dictionary.
 */
namespace Elvoro.AvaloniaUI.Text.Spelling;

public interface ISpellChecker
{
    bool IsCorrect(string word);

    IReadOnlyList<string> Suggestions(string word, int max);

    void AddToUserDictionary(string word);

    void RemoveFromUserDictionary(string word);
}
