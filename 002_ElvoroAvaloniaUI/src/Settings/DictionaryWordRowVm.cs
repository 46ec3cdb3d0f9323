/*
 * Row view models for settings lists: a dictionary word row whose Remove command passes its word
 * to the owner's callback, and an axis layer row with an editable, change-notifying name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Settings;

public sealed partial class DictionaryWordRowVm : ObservableObject
{
    private readonly Action<string> _removeWord;

    public DictionaryWordRowVm(string word, Action<string> removeWord)
    {
        Word = word;
        _removeWord = removeWord;
    }

    public string Word { get; }

    [RelayCommand]
    private void Remove() => _removeWord(Word);
}

public sealed partial class AxisLayerNameRow(int index, string name, string defaultName) : ObservableObject
{
    [ObservableProperty]
    private string _name = name;

    public int Index { get; } = index;

    /// <summary>
    /// Index is zero-based, so index 0 shows as "Layer 1".
    /// </summary>
    public string Heading => $"Layer {Index + 1}";

    public string DefaultName { get; } = defaultName;
}
