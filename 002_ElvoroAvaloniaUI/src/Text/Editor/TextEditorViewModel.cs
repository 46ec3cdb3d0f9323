/*
 * Extends a prose editor view model with tag and background-note annotations. Four observable
 * picker lists are built in the constructor and rebuilt on each domain refresh. Tags resolve from
 * the registry and then the recycle bin; notes resolve from the library manager and then the
 * recycle bin. Thread-role annotations are added through an annotation command with optional undo
 * registration. For each died annotation it records which of its tag or note targets still
 * resolved, so ReconcilePendingAnnotationTargets can forget died annotations whose recorded
 * targets have since vanished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

public class TextEditorViewModel : ProseEditorViewModel
{
    private readonly TagRegistry _registry;
    private readonly LibraryManager? _libraryManager;
    private readonly RecycleBin? _libraryRecycleBin;
    /// <summary>
    /// Maps a died annotation to the Guids of its targets that resolved when it died, widened on
    /// each reconcile; entries are removed on revival or when any recorded target stops resolving.
    /// </summary>
    private readonly Dictionary<AnnotationId, HashSet<Guid>> _recoverableDiedAnnotationTargets = new();

    public ObservableCollection<BaseTag> AvailableTags { get; } = new();
    public ObservableCollection<ArcEntityChoice> TagChoices { get; } = new();
    public ObservableCollection<BackgroundNoteChoice> NoteChoices { get; } = new();
    public ObservableCollection<Elvoro.AvaloniaUI.Shared.Picker.IPickerEntity> AnnotationChoices { get; } = new();

    public TextEditorViewModel(
        IAnnotatedText target,
        TagRegistry registry,
        Action<Command> executeTransient,
        ISettingsService settings,
        IMutationEvents mutationEvents,
        ISpellChecker spellChecker,
        TextEditorCapabilities? capabilities = null,
        IStatusNotificationService? statusNotifications = null,
        LibraryManager? libraryManager = null,
        RecycleBin? libraryRecycleBin = null)
        : base(target, executeTransient, settings, capabilities, statusNotifications)
    {
        MutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        SpellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _libraryManager = libraryManager;
        _libraryRecycleBin = libraryRecycleBin;
        // RebuildAnnotationChoices concatenates TagChoices and NoteChoices, so it must run after
        // both.
        RebuildAvailableTags();
        RebuildTagChoices();
        RebuildNoteChoices();
        RebuildAnnotationChoices();
    }

    public IMutationEvents MutationEvents { get; }
    public ISpellChecker SpellChecker { get; }

    public void AddThreadRoleAnnotation(
        TagId tagId,
        ThreadRole role,
        int start,
        int length,
        Action<Command>? registerUndo = null)
    {
        // A tag that does not resolve also fails this check, so unknown tags are ignored as well.
        if (!IsThreadTag(tagId))
        {
            return;
        }

        // Duplicate guard: the same tag with no target tag over the same start and length makes
        // this call a no-op.
        if (HasAnnotation(tagId, null, start, length))
        {
            return;
        }

        var annotation = new TextAnnotation(
            AnnotationId.New(),
            tagId,
            targetTagId: null,
            role: role,
            start: start,
            length: length,
            birthSequence: Target.NextBirthSequence());

        ExecuteAnnotationCommand(new IdentityAddCommand<TextAnnotation>(
            () => Target.Annotations,
            [annotation]), registerUndo);
    }

    public string TagName(TagId tagId)
        => ResolveTag(tagId)?.Name ?? "?";

    public string AnnotationName(TextAnnotation annotation)
    {
        // Note annotations are named by note title, tag-to-tag links as "Source -> Target", and
        // anything else by its own tag.
        if (annotation.NoteId is { } noteId)
        {
            return NoteTitle(noteId);
        }

        if (annotation.TargetTagId is { } target && annotation.TagId is { } source)
        {
            return $"{TagName(source)} -> {TagName(target)}";
        }

        // Reached only without a note and without both tags set, so the annotation is expected to
        // carry a TagId here.
        return TagName(annotation.TagId!.Value);
    }

    public bool TagExists(TagId tagId)
        => ResolveTag(tagId) is not null;

    public string NoteTitle(BackgroundNoteId noteId)
        => ResolveNote(noteId)?.Title ?? "?";

    public bool NoteExists(BackgroundNoteId noteId)
        => ResolveNote(noteId) is not null;

    internal void ReconcilePendingAnnotationTargets()
    {
        // Loops over a copy so entries can be forgotten while looping.
        foreach (var died in DiedAnnotations.ToList())
        {
            var (annotationId, annotation) = died;
            // Died annotations with no recorded targets are left alone.
            if (!_recoverableDiedAnnotationTargets.TryGetValue(annotationId, out var targetIds))
            {
                continue;
            }

            // Example: an annotation died with tags A and B both resolving, so its set is {A, B}.
            // If B is later removed from both the registry and the recycle bin, this check fails
            // and the annotation can no longer be revived.
            if (targetIds.Any(targetId => !AnnotationTargetExists(annotation, targetId)))
            {
                ForgetDiedAnnotation(annotationId);
                _recoverableDiedAnnotationTargets.Remove(annotationId);
                continue;
            }

            // Targets that resolve now are added, so a target restored after the death is also
            // guarded from then on.
            targetIds.UnionWith(ResolvableAnnotationTargetIds(annotation));
        }
    }

    /// <summary>
    /// Snapshot taken at death; only targets that resolve at that moment are recorded.
    /// </summary>
    protected override void OnAnnotationDied(TextAnnotation annotation)
        => _recoverableDiedAnnotationTargets[annotation.Id] = ResolvableAnnotationTargetIds(annotation);

    protected override void OnAnnotationRevived(AnnotationId annotationId)
        => _recoverableDiedAnnotationTargets.Remove(annotationId);

    /// <summary>
    /// A note annotation records only its note, even if tag ids are set. A tag annotation records
    /// its source and target tags. The set is empty when nothing resolves.
    /// </summary>
    private HashSet<Guid> ResolvableAnnotationTargetIds(TextAnnotation annotation)
    {
        var targetIds = new HashSet<Guid>();
        if (annotation.NoteId is { } noteId)
        {
            if (NoteExists(noteId))
            {
                targetIds.Add(noteId.Value);
            }
            return targetIds;
        }
        if (annotation.TagId is { } tagId && TagExists(tagId))
        {
            targetIds.Add(tagId.Value);
        }
        if (annotation.TargetTagId is { } targetTagId && TagExists(targetTagId))
        {
            targetIds.Add(targetTagId.Value);
        }
        return targetIds;
    }

    private bool AnnotationTargetExists(TextAnnotation annotation, Guid targetId)
    {
        // A Guid matching the annotation's note is checked as a note; any other Guid is treated as
        // a tag id.
        if (annotation.NoteId is { } noteId && noteId.Value == targetId)
        {
            return NoteExists(noteId);
        }
        return TagExists(new TagId(targetId));
    }

    /// <summary>
    /// Wraps the nullable Guids into typed ids and passes the registry, library and recycle bin to
    /// the shared resolver.
    /// </summary>
    public AnnotationHoverItem? ResolveAnnotationHoverPreview(Guid? tagId, Guid? noteId)
        => Elvoro.AppDomain.Library.Reading.AnnotationHoverPreviewResolver.Resolve(
            _registry,
            _libraryManager,
            tagId.HasValue ? new TagId(tagId.Value) : null,
            noteId.HasValue ? new BackgroundNoteId(noteId.Value) : null,
            _libraryRecycleBin);

    /// <summary>
    /// An unresolved tag gives null here, so the result is false.
    /// </summary>
    public bool IsThreadTag(TagId tagId)
        => ResolveTag(tagId)?.Type.Id == DefaultTagTypes.Thread.Id;


    /// <summary>
    /// The recycle bin fallback lets deleted but recoverable tags keep their names and count as
    /// existing.
    /// </summary>
    private BaseTag? ResolveTag(TagId tagId)
        => _registry.Tags.Items.FirstOrDefault(tag => tag.Id == tagId)
           ?? _libraryRecycleBin?.Items.Items.OfType<BaseTag>().FirstOrDefault(tag => tag.Id == tagId);


    private BackgroundNote? ResolveNote(BackgroundNoteId noteId)
        => _libraryManager?.FindBackgroundNote(noteId)
           ?? _libraryRecycleBin?.Items.Items.OfType<BackgroundNote>().FirstOrDefault(note => note.Id == noteId);

    protected override void OnRefreshedFromDomain()
    {
        RebuildAvailableTags();
        RebuildTagChoices();
        RebuildNoteChoices();
        RebuildAnnotationChoices();
    }

    private void RebuildAvailableTags()
    {
        // Sorted by tag type name and then tag name, both case-insensitive. The collection is
        // updated in place because the property has no setter.
        var tags = _registry.Tags.Items
            .OrderBy(tag => tag.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        CollectionSync.SyncInPlace(AvailableTags, tags);
    }

    private void RebuildTagChoices()
    {
        var choices = _registry.Tags.Items
            .OrderBy(tag => tag.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag))
            .ToList();
        CollectionSync.SyncInPlace(TagChoices, choices);
    }

    private void RebuildNoteChoices()
    {
        // Without a library manager the note list is synced to empty.
        var choices = _libraryManager?.AllBackgroundNotes()
                .OrderBy(note => note.Title, StringComparer.OrdinalIgnoreCase)
                .Select(note => new BackgroundNoteChoice(note.Id, note.Title))
                .ToList()
            ?? new List<BackgroundNoteChoice>();

        CollectionSync.SyncInPlace(NoteChoices, choices);
    }

    private void RebuildAnnotationChoices()
    {
        // Tag choices come first, then notes, in their already sorted orders.
        var choices = TagChoices
            .Cast<Elvoro.AvaloniaUI.Shared.Picker.IPickerEntity>()
            .Concat(NoteChoices)
            .ToList();
        CollectionSync.SyncInPlace(AnnotationChoices, choices);
    }
}
