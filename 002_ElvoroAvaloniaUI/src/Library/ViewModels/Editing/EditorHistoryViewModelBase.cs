using System;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// The base of the history-keeping editors: owns the undo/redo history, the
/// editor panel slots and the count of attached views. When no history is
/// supplied, the editor creates its own.
/// </summary>
public abstract partial class EditorHistoryViewModelBase : DockedEditorViewModelBase
{
    protected readonly CommandManager _commandManager;
    /// <summary>
    /// Created lazily and cached, so every read of ApplyTitleCommand on a title-less editor returns
    /// the same instance.
    /// </summary>
    private IRelayCommand? _inertApplyTitleCommand;
    private int _viewCount;

    protected CommandManager ActiveHistory => _commandManager;
    public EditorPanelSlots Panels { get; } = new();

    protected EditorHistoryViewModelBase(IMutationEvents mutationEvents, CommandManager? history = null)
    {
        ArgumentNullException.ThrowIfNull(mutationEvents);
        // A supplied history is shared as is; otherwise the editor gets a private one built on the
        // given mutation events.
        _commandManager = history ?? new CommandManager(mutationEvents, new ProjectQuarantine());
    }

    /// <summary>
    /// The editor's live header title - the subject's current name, or a short
    /// literal for subject-less editors.
    /// </summary>
    public virtual string DisplayTitle => string.Empty;

    /// <summary>
    /// True for editors whose subject can be renamed in place. Editors without
    /// a title concept leave this false and the header box is inert.
    /// </summary>
    public virtual bool CanRenameSubject => false;

    /// <summary>
    /// The editor header's Enter-to-commit title buffer. Editors without a
    /// title concept keep it empty and ignore writes.
    /// </summary>
    public virtual string TitleDraft
    {
        get => string.Empty;
        set
        {
        }
    }

    /// <summary>
    /// Commits <see cref="TitleDraft"/>. Editors without a title concept
    /// inherit this inert command, so the header command slot is always bound.
    /// </summary>
    public virtual IRelayCommand ApplyTitleCommand
        => _inertApplyTitleCommand ??= new RelayCommand(() => { }, () => false);

    /// <summary>
    /// Counts attached views, so an editor shown in several places stays viewed until the last one
    /// detaches.
    /// </summary>
    public bool IsViewed => _viewCount > 0;

    public void AttachView()
    {
        // The hook fires only on the 0 to 1 transition, not on each further attach.
        if (++_viewCount == 1)
        {
            OnFirstViewAttached();
        }
    }

    public void DetachView()
    {
        // An extra detach is ignored so the count never goes negative and the last-detach hook
        // cannot fire twice.
        if (_viewCount == 0) return;
        if (--_viewCount == 0)
        {
            OnLastViewDetached();
        }
    }

    protected virtual void OnFirstViewAttached()
    {
    }

    protected virtual void OnLastViewDetached()
    {
    }

    internal CommandManager History => ActiveHistory;

    public bool CanUndo => ActiveHistory.CanUndo;
    public bool CanRedo => ActiveHistory.CanRedo;

    /// <summary>
    /// Raises both flags and re-evaluates both commands so the buttons' enabled state follows the
    /// history.
    /// </summary>
    protected void NotifyHistoryChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        OnHistoryChanged();
    }

    internal void NotifyHistoryChangedExternally() => NotifyHistoryChanged();

    protected virtual void OnHistoryChanged()
    {
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Undo first changes the domain, then the editor re-reads it, then history state is
        // announced; reversing the last two would announce state against stale display values.
        ActiveHistory.Undo();
        RefreshFromDomain();
        NotifyHistoryChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        ActiveHistory.Redo();
        RefreshFromDomain();
        NotifyHistoryChanged();
    }
}
