/*
 * Holds one question row: its prompt, its scope and an optional reader note. Edits through the
 * Prompt and Scope setters raise both PropertyChanged and Changed. SyncFromStore and
 * SetInsertFallbackNote update the same fields but raise only PropertyChanged. Listeners on
 * Changed therefore react to edits made in the row, not to values pushed in from the store.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

public sealed class BetaReaderQuestionVm : ObservableObject
{
    private string _prompt;
    private BetaReaderQuestionScopeVm _scope;
    // The reader's saved note. Null when the reader has no saved note.
    private string? _note;

    public BetaReaderQuestionVm(
        Guid questionId,
        string prompt,
        BetaReaderQuestionScopeVm scope,
        string? note,
        IReadOnlyList<BetaReaderQuestionScopeVm> scopeChoices,
        ICommand removeCommand)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(scopeChoices);
        ArgumentNullException.ThrowIfNull(removeCommand);

        QuestionId = questionId;
        _prompt = prompt;
        _scope = scope;
        _note = note;
        ScopeChoices = scopeChoices;
        RemoveCommand = removeCommand;
    }

    public event EventHandler? Changed;

    public Guid QuestionId { get; }

    public IReadOnlyList<BetaReaderQuestionScopeVm> ScopeChoices { get; }

    public ICommand RemoveCommand { get; }

    // Updates the row from stored values. Raising Changed is deliberately
    // skipped.
    public void SyncFromStore(string prompt, BetaReaderQuestionScopeVm scope, string? note)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(scope);

        if (!string.Equals(_prompt, prompt, StringComparison.Ordinal))
        {
            _prompt = prompt;
            OnPropertyChanged(nameof(Prompt));
        }

        // A null note and a non-null note compare unequal, so clearing or adding a note both
        // notify. Two nulls compare equal and stay silent.
        if (!string.Equals(_note, note, StringComparison.Ordinal))
        {
            _note = note;
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(HasNote));
        }

        // Scope is compared by reference here. A new but equal scope instance still replaces the
        // old one and notifies, unlike the Scope setter, whose SetProperty uses the record's value
        // equality.
        if (ReferenceEquals(_scope, scope))
        {
            return;
        }

        _scope = scope;
        OnPropertyChanged(nameof(Scope));
    }

    public string? Note => _note;

    public bool HasNote => Note is not null;

    // Like SyncFromStore, this does not raise Changed.
    public void SetInsertFallbackNote(string note)
    {
        // Whitespace-only notes are rejected, so HasNote is true after this call.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);

        if (string.Equals(_note, note, StringComparison.Ordinal))
        {
            return;
        }

        _note = note;
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(HasNote));
    }

    public string Prompt
    {
        get => _prompt;
        set
        {
            // SetProperty returns false when the value is unchanged, so Changed fires only on a
            // real change.
            if (!SetProperty(ref _prompt, value))
            {
                return;
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public BetaReaderQuestionScopeVm Scope
    {
        get => _scope;
        set
        {
            if (!SetProperty(ref _scope, value))
            {
                return;
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
