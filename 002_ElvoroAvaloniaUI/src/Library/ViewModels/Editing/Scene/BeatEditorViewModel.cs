/*
 * Mirrors one domain beat's title, description, tags and tag shifts into observable collections
 * for editing and read-only display, and sends changes back as commands through the injected
 * dispatch delegates. After the domain changes, RefreshFromDomain re-reads the beat and reconciles
 * each collection in place by id. Each pass moves matching items into position, syncs them,
 * inserts new ones and trims leftovers from the end. Tag chips, picker choices and relation rows
 * receive callbacks into SetShift, SetShiftRole, AddTag and RemoveTag, so their gestures always
 * come back through this class. Description text lives in a TextEditorViewModel whose change
 * notifications are re-raised here and also recompute the suggested tags from mentions in the
 * title and description.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Beats;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Beats.Tags;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

/// <summary>Display/edit data backer for one beat.</summary>
public partial class BeatEditorViewModel : EditorViewModelBase, ICommittable, IReorderNode, ISceneBeatReadPresentation
{
    /// <summary>
    /// Domain beat that every reconcile pass and tag or shift lookup reads from.
    /// </summary>
    private readonly BeatData _beat;
    /// <summary>
    /// Dispatch channel for tag, shift and title commands; the base-class Execute override forwards
    /// to it as well.
    /// </summary>
    private readonly Action<Command> _execute;
    private readonly Action _removeSelf;
    private readonly Action<Guid, bool> _recordExpansion;
    /// <summary>
    /// Tags the user dismissed from the suggestion chips; it is never cleared here, so a dismissed
    /// tag stays hidden for this view model's lifetime even if it is mentioned again.
    /// </summary>
    private readonly HashSet<TagId> _dismissedSuggestionIds = new();
    private readonly TagRegistry _registry;
    private readonly Func<Guid, string> _tagSubfolder;
    private readonly SceneData _scene;
    /// <summary>
    /// Last title seen on the domain beat. RefreshFromDomain compares against it so that an
    /// unchanged domain title does not overwrite text typed into Title but not yet applied.
    /// </summary>
    private string _domainTitle;

    /// <summary>
    /// <paramref name="execute"/> is the shared dispatch channel
    /// (<see cref="CommitAllEdits"/>'s title-field flush uses it); the registry feeds
    /// the tag-chip picker; <paramref name="storyBeat"/> is the domain beat.
    /// </summary>
    public BeatEditorViewModel(
        Action<Command> execute,
        TagRegistry registry,
        SceneData scene,
        BeatData storyBeat,
        Action<Command> executeTransient,
        ISettingsService settings,
        Elvoro.AppDomain.Settings.IMutationEvents mutationEvents,
        ISpellChecker spellChecker,
        Action removeSelf,
        Func<Guid, bool?>? getExpansion = null,
        Action<Guid, bool>? recordExpansion = null,
        Func<Guid, string>? tagSubfolder = null,
        IStatusNotificationService? statusNotifications = null)
    {
        _execute = execute;
        _removeSelf = removeSelf;
        _registry = registry;
        _tagSubfolder = tagSubfolder;
        _scene = scene;
        _beat = storyBeat;
        _recordExpansion = recordExpansion;
        // Title is the editable buffer and _domainTitle is the baseline; both start from the same
        // domain value.
        _title = storyBeat.Title;
        _domainTitle = storyBeat.Title;
        // Uses the host's stored expansion for this beat id; with no callback, or a null stored
        // value, the beat starts expanded.
        _isExpanded = getExpansion?.Invoke(storyBeat.Id.Value) ?? true;
        // Beats' inline markdown styling is list markers only (<see cref="TextEditorCapabilities.ListsOnly"/>).
        DescriptionEditor = new TextEditorViewModel(
            new PlainAnnotatedText(
                () => _beat.Description,
                value => _beat.Description = value,
                _beat.DescriptionFormats,
                _beat.NextDescriptionBirthSequence,
                _beat.EnsureDescriptionBirthSequenceAtLeast),
            registry,
            executeTransient,
            settings,
            mutationEvents,
            spellChecker,
            capabilities: TextEditorCapabilities.ListsOnly,
            statusNotifications: statusNotifications);

        // Editor notifications are re-raised under the read-presentation names. A DisplayText
        // change also re-runs suggestions because the description is part of the text searched for
        // tag mentions.
        DescriptionEditor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TextEditorViewModel.DisplayText))
            {
                OnPropertyChanged(nameof(ISceneBeatReadPresentation.DescriptionText));
                RefreshSuggestions();
            }
            if (e.PropertyName == nameof(TextEditorViewModel.DisplayRuns))
                OnPropertyChanged(nameof(ISceneBeatReadPresentation.DescriptionRuns));
        };

        // TagGroups and HasRelations are computed on each read, so any change to the backing
        // collection must raise them explicitly.
        BeatTags.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ISceneBeatReadPresentation.TagGroups));
        RelationShifts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ISceneBeatReadPresentation.HasRelations));
        // First population runs the same reconcile passes as RefreshFromDomain against empty
        // collections, so every item is inserted.
        ReconcileBeatTags();
        ReconcileRelationShifts();
        ReconcileTagPickerChoices();
        RefreshSuggestions();
    }

    /// <summary>
    /// Changes are reported to the host through OnIsExpandedChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Setting this rebuilds RelationTargetChoices through OnRelationSourceChanged.
    /// </summary>
    [ObservableProperty]
    private BeatTagChipVm? _relationSource;

    [ObservableProperty]
    private BeatTagChipVm? _relationTarget;

    /// <summary>
    /// Editable title buffer; it reaches the domain only through ApplyTitle.
    /// </summary>
    [ObservableProperty]
    private string _title;

    /// <summary>State hook for a blank-title validation chip; see note on TagLibraryEntryEditorViewModel.TitleIsBlank.</summary>
    public bool TitleIsBlank => string.IsNullOrEmpty(Title);

    /// <summary>
    /// Kept in the same order as the beat's tags by ReconcileBeatTags.
    /// </summary>
    public ObservableCollection<BeatTagChipVm> BeatTags { get; } = new();

    /// <summary>Beat tags, minus the relation source — the other pill of a relation time shift.</summary>
    public ObservableCollection<BeatTagChipVm> RelationTargetChoices { get; } = new();

    public ObservableCollection<BeatTagPickerChoice> TagPickerChoices { get; } = new();

    public ObservableCollection<BeatRelationRowVm> RelationShifts { get; } = new();

    public TextEditorViewModel DescriptionEditor { get; }

    public string DescriptionText => DescriptionEditor.DisplayText;

    public IReadOnlyList<FormatRun> DescriptionRuns => DescriptionEditor.DisplayRuns;

    /// <summary>
    /// Projected fresh on each read, with tag and note ids unwrapped to their raw values and left
    /// null when absent.
    /// </summary>
    public IReadOnlyList<AnnotationHoverSpan> DescriptionAnnotations =>
        DescriptionEditor.Annotations
            .Select(a => new AnnotationHoverSpan(a.Start, a.Length, a.TagId?.Value, a.NoteId?.Value))
            .ToArray();

    /// <summary>
    /// Groups chips by type name case-insensitively, titled with the first chip's spelling
    /// uppercased. For example, types "Character" and "character" form one group "CHARACTER".
    /// Groups keep the order in which each type first appears in BeatTags.
    /// </summary>
    public IEnumerable<ISceneTagGroupReadPresentation> TagGroups =>
        BeatTags.GroupBy(chip => chip.TypeName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SceneTagGroupReadPresentation(
                group.Key.ToUpperInvariant(),
                group.Cast<ISceneTagReadPresentation>().ToList()));

    public bool HasRelations => RelationShifts.Count > 0;

    public IEnumerable<ISceneRelationReadPresentation> Relations => RelationShifts;

    /// <summary>Registry tags whose names the description text mentions, not yet attached — the read-side add-back menu.</summary>
    public ObservableCollection<BeatTagSuggestionChipVm> SuggestedTagChips { get; } = new();

    /// <summary>
    /// Beat title validates on Apply/Enter (like the story title field) - pane close
    /// dispatches it, same discipline as the entry dialog's Name field.
    /// </summary>
    public void CommitAllEdits() => ApplyTitle();

    public Guid Id => _beat.Id.Value;

    /// <summary>
    /// A beat is a draggable leaf: never a container, and IsDropInto always reads false and ignores
    /// writes.
    /// </summary>
    bool IReorderNode.IsContainer => false;

    bool IReorderNode.IsDragSource => true;

    bool IReorderNode.IsDropInto
    {
        get => false;
        set { }
    }

    protected override void Execute(Command command) => _execute(command);

    /// <summary>
    /// Called after domain changes. Title is replaced only when the domain title differs from the
    /// last one seen. If the user typed "Draft" while the domain still says "Opening", the typed
    /// text is kept. If the domain becomes "Intro", Title becomes "Intro" and the typed text is
    /// dropped.
    /// </summary>
    public void RefreshFromDomain()
    {
        if (!string.Equals(_domainTitle, _beat.Title, StringComparison.Ordinal))
        {
            _domainTitle = _beat.Title;
            Title = _domainTitle;
        }
        DescriptionEditor.RefreshFromDomain();
        ReconcileBeatTags();
        ReconcileRelationShifts();
        ReconcileTagPickerChoices();
        RefreshSuggestions();
    }

    /// <summary>
    /// For each position i, an existing chip with the same id is moved to i and synced, otherwise a
    /// new chip is inserted at i; stale chips drift past the end and are trimmed. Example: [A,B,C]
    /// with desired [C,A] becomes [C,A,B] after moving C from 2 to 0, then B is removed.
    /// ToDictionary throws if two chips share an id.
    /// </summary>
    private void ReconcileBeatTags()
    {
        var existing = BeatTags.ToDictionary(chip => chip.Id);
        var desired = _beat.Tags.Items;
        for (var i = 0; i < desired.Count; i++)
        {
            var tag = desired[i];
            // A chip's valence, magnitude and role come from the tag's own shift, the one with a
            // null target. With no such shift, valence and role are null and magnitude is 1.
            var beat = FindShift(tag.Id, null);
            if (existing.TryGetValue(tag.Id, out var chip))
            {
                var from = BeatTags.IndexOf(chip);
                if (from != i)
                    BeatTags.Move(from, i);
                chip.SyncFromDomain(beat?.Valence, beat?.Magnitude ?? 1, beat?.Role);
                continue;
            }
            // Valence edits go to SetShift with a null target, role edits to SetShiftRole, and
            // removal to RemoveTag.
            BeatTags.Insert(i, new BeatTagChipVm(
                tag,
                beat?.Valence,
                beat?.Magnitude ?? 1,
                beat?.Role,
                (tagId, valence, magnitude) => SetShift(tagId, null, valence, magnitude),
                (tagId, role) => SetShiftRole(tagId, role),
                RemoveTag));
        }
        while (BeatTags.Count > desired.Count)
            BeatTags.RemoveAt(BeatTags.Count - 1);
        // Selections pointing at chips no longer present are cleared, so the relation pickers
        // never hold a detached chip. The rebuild below still runs when nothing was cleared.
        if (RelationSource is not null && !BeatTags.Contains(RelationSource))
            RelationSource = null;
        if (RelationTarget is not null && !BeatTags.Contains(RelationTarget))
            RelationTarget = null;
        RebuildRelationTargetChoices();
    }

    /// <summary>
    /// The target pill can be any tag except the source and a tag the source already
    /// shifts to — a repeat pair would be a second shift fighting the same domain key.
    /// </summary>
    private void RebuildRelationTargetChoices()
    {
        // Example: with tags A, B and C, source A, and an existing shift A→B, only C is offered.
        // With no source selected, every chip is offered.
        var desired = new List<BeatTagChipVm>(BeatTags.Count);
        foreach (var chip in BeatTags)
        {
            if (chip == RelationSource)
                continue;
            if (RelationSource is not null && FindShift(RelationSource.Id, chip.Id) is not null)
                continue;
            desired.Add(chip);
        }
        CollectionSync.SyncInPlace(RelationTargetChoices, desired);
        // A target that is no longer offered, for example because the source changed to it, is
        // cleared.
        if (RelationTarget is not null && !RelationTargetChoices.Contains(RelationTarget))
            RelationTarget = null;
    }

    /// <summary>
    /// Lists every registry tag, sorted by type name and then tag name, both case-insensitively.
    /// Checked means attached to this beat. It uses the same move, insert and trim reconcile as
    /// ReconcileBeatTags.
    /// </summary>
    private void ReconcileTagPickerChoices()
    {
        var attached = _beat.Tags.Items.Select(t => t.Id).ToHashSet();
        var desired = _registry.Tags.Items
            .OrderBy(t => t.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var existing = TagPickerChoices.ToDictionary(choice => choice.Tag.Id);
        for (var i = 0; i < desired.Count; i++)
        {
            var tag = desired[i];
            if (existing.TryGetValue(tag.Id, out var choice))
            {
                var from = TagPickerChoices.IndexOf(choice);
                if (from != i)
                    TagPickerChoices.Move(from, i);
                choice.SyncChecked(attached.Contains(tag.Id));
                continue;
            }
            // Checking a choice calls AddTag and unchecking calls RemoveTag, so picker state
            // changes only through commands and the following refresh.
            TagPickerChoices.Insert(i, new BeatTagPickerChoice(
                tag,
                attached.Contains(tag.Id),
                t => AddTag(t),
                RemoveTag));
        }
        while (TagPickerChoices.Count > desired.Count)
            TagPickerChoices.RemoveAt(TagPickerChoices.Count - 1);
    }

    /// <summary>
    /// Only shifts with a target become relation rows, keyed by shift id. SetShift's replace keeps
    /// the shift id, so an edited relation syncs its existing row instead of being recreated.
    /// </summary>
    private void ReconcileRelationShifts()
    {
        var desired = _beat.Shifts.Items.Where(s => s.TargetTagId is not null).ToList();
        var existing = RelationShifts.ToDictionary(row => row.ShiftId);
        for (var i = 0; i < desired.Count; i++)
        {
            var shift = desired[i];
            var tagId = shift.TargetTagId!.Value;
            if (existing.TryGetValue(shift.Id, out var row))
            {
                var from = RelationShifts.IndexOf(row);
                if (from != i)
                    RelationShifts.Move(from, i);
                // Names, colors and icons for both endpoints are resolved again on every sync, so
                // registry renames or recolors appear without rebuilding the row.
                row.SyncFromDomain(
                    shift.Valence,
                    shift.Magnitude,
                    NameFor(shift.TagId),
                    ColorFor(shift.TagId),
                    IconImageFor(shift.TagId),
                    IconGlyphFor(shift.TagId),
                    IconWeightFor(shift.TagId),
                    NameFor(tagId),
                    ColorFor(tagId),
                    IconImageFor(tagId),
                    IconGlyphFor(tagId),
                    IconWeightFor(tagId));
                continue;
            }
            // The row's delete callback removes the shift by this id.
            var capturedId = shift.Id;
            RelationShifts.Insert(i, new BeatRelationRowVm(
                shift.Id,
                shift.TagId,
                NameFor(shift.TagId),
                ColorFor(shift.TagId),
                tagId,
                NameFor(tagId),
                ColorFor(tagId),
                shift.Valence,
                shift.Magnitude,
                SetShift,
                () => _execute(new IdentityRemoveCommand<TagShift>(() => _beat.Shifts, [capturedId.Value])),
                IconImageFor(shift.TagId),
                IconGlyphFor(shift.TagId),
                IconWeightFor(shift.TagId),
                IconImageFor(tagId),
                IconGlyphFor(tagId),
                IconWeightFor(tagId)));
        }
        while (RelationShifts.Count > desired.Count)
            RelationShifts.RemoveAt(RelationShifts.Count - 1);
    }

    /// <summary>Display name for a tag — covers tags a loaded relation shifts to but this beat doesn't own.</summary>
    private string NameFor(TagId tagId)
    {
        foreach (var tag in _beat.Tags.Items)
            if (tag.Id == tagId)
                return tag.Name;
        // Falls back to "?" when neither the beat nor the registry has the id.
        return _registry.Tags.Items.FirstOrDefault(tag => tag.Id == tagId)?.Name ?? "?";
    }

    /// <summary>
    /// Model tag for a relation endpoint id: the beat's own attached tags first, registry
    /// otherwise (the <see cref="NameFor"/> rationale), null if neither owns it — the icon
    /// ladder's tag input (scene-pill-icons.txt).
    /// </summary>
    private BaseTag? FindTagFor(TagId tagId)
    {
        foreach (var tag in _beat.Tags.Items)
            if (tag.Id == tagId)
                return tag;
        return _registry.Tags.Items.FirstOrDefault(tag => tag.Id == tagId);
    }

    /// <summary>Tag's authored icon, else its type's — null only when the tag itself is gone.</summary>
    private ImageAsset? IconImageFor(TagId tagId) => FindTagFor(tagId) is { } tag
        ? tag.Icon ?? tag.Type.IconAsset
        : null;

    /// <summary>Tag's Phosphor glyph (own, else type) — beats render Phosphor primarily.</summary>
    private string? IconGlyphFor(TagId tagId) =>
        FindTagFor(tagId) is { } tag ? TagIconLadder.AuthoredGlyph(tag) : null;

    /// <summary>
    /// Tag's icon weight (its own ladder level, then its type's; Thin by default) — a
    /// relation time shift's pills render the shifted tags' weights.
    /// </summary>
    private PhosphorWeight IconWeightFor(TagId tagId) =>
        FindTagFor(tagId) is { } tag ? TagIconLadder.Weight(tag) : PhosphorWeight.Thin;

    /// <summary>Body color for a tag - own beat tags first, registry otherwise.</summary>
    private string ColorFor(TagId tagId)
    {
        foreach (var tag in _beat.Tags.Items)
            if (tag.Id == tagId)
                return tag.Color.BodyColor;
        // Falls back to an empty color string when neither the beat nor the registry has the id.
        return _registry.Tags.Items.FirstOrDefault(tag => tag.Id == tagId)?.Color.BodyColor ?? string.Empty;
    }

    /// <summary>
    /// Both ids must match exactly. A null target selects the tag's own, non-relation shift. The
    /// first match in list order wins.
    /// </summary>
    private TagShift? FindShift(TagId tagId, TagId? targetTagId)
    {
        foreach (var shift in _beat.Shifts.Items)
            if (shift.TagId == tagId && shift.TargetTagId == targetTagId)
                return shift;
        return null;
    }

    /// <summary>
    /// Content gesture. A null <paramref name="newValence"/> removes the matching shift;
    /// otherwise the shift is added, or replaced with the new valence and
    /// <paramref name="magnitude"/> while keeping its role.
    /// </summary>
    private void SetShift(TagId tagId, TagId? targetTagId, int? newValence, int magnitude)
    {
        // Example: for tag A with no shift, valence 2 and magnitude 1 adds TagShift(A, null, 2,
        // 1). A later null valence removes it. The replace path keeps the existing id and role, so
        // bound chips and rows sync rather than being recreated.
        var existing = FindShift(tagId, targetTagId);
        if (newValence is not { } valence)
        {
            if (existing is not null)
                _execute(new IdentityRemoveCommand<TagShift>(() => _beat.Shifts, [existing.Id.Value]));
            return;
        }
        if (existing is null)
        {
            _execute(new IdentityAddCommand<TagShift>(() => _beat.Shifts, [new TagShift(tagId, targetTagId, valence, magnitude)]));
            return;
        }
        _execute(new IdentityReplaceCommand<TagShift>(
            () => _beat.Shifts,
            existing.Id.Value,
            new TagShift(existing.Id, tagId, targetTagId, valence, magnitude, existing.Role)));
    }

    /// <summary>Gesture: the role symbol's inline picker.</summary>
    private void SetShiftRole(TagId tagId, ThreadRole? role)
    {
        // With no shift and a non-null role, a neutral shift (valence 0, magnitude 1) is added
        // only to carry the role. Clearing the role when no shift exists does nothing. Clearing it
        // on an existing shift keeps that shift and its valence and magnitude.
        var existing = FindShift(tagId, null);
        if (existing is null)
        {
            if (role is not null)
                _execute(new IdentityAddCommand<TagShift>(() => _beat.Shifts, [new TagShift(tagId, null, 0, 1, role)]));
            return;
        }
        _execute(new IdentityReplaceCommand<TagShift>(
            () => _beat.Shifts,
            existing.Id.Value,
            new TagShift(existing.Id, tagId, null, existing.Valence, existing.Magnitude, role)));
    }

    [RelayCommand]
    private void AddRelation()
    {
        // Requires both pills selected, two different tags, and no existing shift for the pair.
        // The selections are left as they are after adding.
        if (RelationSource is null || RelationTarget is null
            || RelationSource.Id == RelationTarget.Id
            || FindShift(RelationSource.Id, RelationTarget.Id) is not null)
        {
            return;
        }
        // A new relation starts at valence 1 and magnitude 1.
        _execute(new IdentityAddCommand<TagShift>(() => _beat.Shifts, [new TagShift(RelationSource.Id, RelationTarget.Id, 1, 1)]));
    }

    /// <summary>
    /// Hands the buffer, the current domain title and a command factory to the base Commit.
    /// </summary>
    [RelayCommand]
    private void ApplyTitle() => Commit(Title, _beat.Title, () => new EditBeatTitleCommand(_beat, Title));

    /// <summary>
    /// Dispatches the add and lets the domain's derived track own <see cref="BeatTags"/>:
    /// <see cref="RefreshFromDomain"/> re-syncs the chips and <see cref="TagPickerChoices"/>'
    /// beat-scoped IsChecked.
    /// </summary>
    [RelayCommand]
    private void AddTag(BaseTag? tag)
    {
        // The view may invoke the command with a null parameter.
        if (tag is null)
            return;
        _execute(new AddBeatTagCommand(_beat, [tag]));
    }

    /// <summary>
    /// Shifts are removed first as one command, skipped when none match, and the tag is removed
    /// second as a separate command.
    /// </summary>
    [RelayCommand]
    private void RemoveTag(TagId tagId)
    {
        // Drop any shift whose either endpoint names the removing tag, so a relation
        // shift with this tag as TargetTagId doesn't survive orphaned.
        var orphaned = _beat.Shifts.Items
            .Where(beat => beat.TagId == tagId || beat.TargetTagId == tagId)
            .Select(beat => beat.Id.Value)
            .ToList();
        if (orphaned.Count > 0)
            _execute(new IdentityRemoveCommand<TagShift>(() => _beat.Shifts, orphaned));
        _execute(new RemoveBeatTagCommand(() => _beat, [tagId]));
    }

    private void RefreshSuggestions()
    {
        var attachedIds = _beat.Tags.Items.Select(t => t.Id).ToHashSet();
        // Built from every registry tag, including attached and dismissed ones, unlike the
        // candidate list below.
        var registryNames = _registry.Tags.Items.Select(tag => tag.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Eligible = registry tags not yet attached and not previously dismissed, and whose
        // addition this beat's location cap would still accept — the chip pass must not
        // offer a tag the add command would refuse.
        var eligibleTags = _registry.Tags.Items
            .Where(tag => !attachedIds.Contains(tag.Id))
            .Where(tag => !_dismissedSuggestionIds.Contains(tag.Id))
            .Where(tag => !AddBeatTagCommand.WouldExceedLocationLimit(_beat, [tag]))
            .ToList();

        // The space keeps the last title word from joining the first description word. For
        // example, title "Dock" and description "side" give "Dock side", not "Dockside".
        var haystack = _beat.Title + " " + _beat.Description;
        var candidates = eligibleTags.Select(tag => new BeatTagMentionCandidate(tag.Id, tag.Name)).ToList();
        var matchedIds = BeatTagMentionMatcher.FindMentionedTagIds(haystack, candidates, registryNames).ToHashSet();

        // Sorted like the picker, by type name and then tag name, before the chips are reconciled
        // by id.
        var matched = eligibleTags
            .Where(tag => matchedIds.Contains(tag.Id))
            .OrderBy(tag => tag.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        CollectionSync.ReconcileById(
            SuggestedTagChips,
            matched,
            tag => tag.Id,
            chip => chip.Id,
            tag => new BeatTagSuggestionChipVm(tag, AttachSuggestedTag, DismissSuggestedTag));
    }

    private void AttachSuggestedTag(BaseTag tag) => AddTag(tag);

    /// <summary>
    /// The chip is removed at once, and the recorded id keeps later RefreshSuggestions passes from
    /// bringing it back.
    /// </summary>
    private void DismissSuggestedTag(TagId tagId)
    {
        _dismissedSuggestionIds.Add(tagId);
        var chip = SuggestedTagChips.FirstOrDefault(chip => chip.Id == tagId);
        if (chip is not null)
            SuggestedTagChips.Remove(chip);
    }

    /// <summary>
    /// The host owns removal; this view model only signals it.
    /// </summary>
    [RelayCommand]
    private void Remove() => _removeSelf();

    /// <summary>
    /// The constructor sets the backing field directly, so the initial expansion is not recorded
    /// back to the host.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => _recordExpansion?.Invoke(Id, value);

    partial void OnRelationSourceChanged(BeatTagChipVm? value) => RebuildRelationTargetChoices();

    /// <summary>
    /// TitleIsBlank is derived from Title, so every title change raises it too.
    /// </summary>
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(TitleIsBlank));
}
