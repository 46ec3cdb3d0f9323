namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// How one import changed the responses on file: responses with an identity not seen before are
/// added, responses that replace an earlier one with the same identity are updated.
/// </summary>
public readonly record struct BetaFeedbackImportSummary(int ReceiptCount, int AddedCount, int UpdatedCount);

/// <summary>
/// The project's beta-reader feedback ledger: feedback groups (rounds), the import receipts filed
/// under them with their display order, the recycled imports, the order of published package
/// versions, the reader questions and sheet choices, and the author's triage of each item.
///
/// A response's identity is <see cref="CommentIdentity"/>; when several imports carry a response
/// with the same identity, the latest import's response is the one in effect (<see cref="Entries"/>).
/// A package version is identified by the artifact id its responses carry.
/// </summary>
public sealed class BetaFeedbackManager
{
    private readonly List<BetaFeedbackGroup> _groups;
    private readonly List<BetaFeedbackImportReceipt> _receipts;
    private readonly List<Guid> _receiptOrder;
    private readonly List<BetaFeedbackRecycledImport> _recycled;
    private readonly HashSet<Guid> _markedForDestruction;
    private readonly List<Guid> _versionOrder;
    private readonly List<BetaReaderQuestion> _readerQuestions;
    private readonly Dictionary<BetaFeedbackDispositionKey, BetaFeedbackTriage> _dispositions;
    private BetaReaderSheetSelections _readerSheetSelections;

    public BetaFeedbackManager()
    {
        _groups = [];
        _receipts = [];
        _receiptOrder = [];
        _recycled = [];
        _markedForDestruction = [];
        _versionOrder = [];
        _readerQuestions = [];
        _dispositions = [];
        _readerSheetSelections = BetaReaderSheetSelections.Empty;
    }

    private BetaFeedbackManager(BetaFeedbackManager source)
    {
        _groups = [.. source._groups];
        _receipts = [.. source._receipts];
        _receiptOrder = [.. source._receiptOrder];
        _recycled = [.. source._recycled];
        _markedForDestruction = [.. source._markedForDestruction];
        _versionOrder = [.. source._versionOrder];
        _readerQuestions = [.. source._readerQuestions];
        _dispositions = new Dictionary<BetaFeedbackDispositionKey, BetaFeedbackTriage>(source._dispositions);
        _readerSheetSelections = source._readerSheetSelections;
    }

    /// <summary>The feedback groups, in display order.</summary>
    public IReadOnlyList<BetaFeedbackGroup> Groups => _groups;

    /// <summary>The live import receipts, oldest import first.</summary>
    public IReadOnlyList<BetaFeedbackImportReceipt> Receipts => _receipts;

    /// <summary>The display order of the live receipts.</summary>
    public IReadOnlyList<Guid> ReceiptOrder => _receiptOrder;

    /// <summary>Every recycled import, including those marked for destruction.</summary>
    public IReadOnlyList<BetaFeedbackRecycledImport> RecycledReceipts => _recycled;

    /// <summary>The recycled imports not marked for destruction.</summary>
    public IReadOnlyList<BetaFeedbackRecycledImport> VisibleRecycledReceipts =>
        _recycled.Where(recycled => !_markedForDestruction.Contains(recycled.ReceiptId)).ToList();

    /// <summary>The display order of package versions.</summary>
    public IReadOnlyList<Guid> VersionOrder => _versionOrder;

    public IReadOnlyList<BetaReaderQuestion> ReaderQuestions => _readerQuestions;

    public BetaReaderSheetSelections ReaderSheetSelections => _readerSheetSelections;

    /// <summary>The author's triage of each feedback item; items without triage have no entry.</summary>
    public IReadOnlyDictionary<BetaFeedbackDispositionKey, BetaFeedbackTriage> Dispositions => _dispositions;

    /// <summary>
    /// The responses in effect: from every live receipt, in import order, each identity only once,
    /// taken from the latest import that carries it.
    /// </summary>
    public IReadOnlyList<BetaFeedbackEntry> Entries => EffectiveEntries().Select(item => item.Entry).ToList();

    public IReadOnlyList<BetaFeedbackEntry> EntriesForTarget(Guid targetId) =>
        Entries.Where(entry => entry.TargetId == targetId).ToList();

    public IReadOnlyList<BetaFeedbackEntry> EntriesForWorkspace(Guid workspaceId) =>
        Entries.Where(entry => entry.WorkspaceId == workspaceId).ToList();

    public IReadOnlyList<BetaFeedbackEntry> EntriesForGroup(Guid feedbackGroupId, Guid workspaceId) =>
        Entries.Where(entry => entry.FeedbackGroupId == feedbackGroupId && entry.WorkspaceId == workspaceId).ToList();

    /// <summary>How many of the receipt's responses are still in effect after later imports.</summary>
    public int EffectiveResponseCount(Guid receiptId) =>
        EffectiveEntries().Count(item => item.ReceiptId == receiptId);

    /// <summary>
    /// The identity of a response: the package it answers, its target, response level, story route and
    /// reader. A later response with the same identity replaces an earlier one.
    /// </summary>
    public static string CommentIdentity(BetaFeedbackEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return $"{entry.ArtifactId:D}|{entry.TargetId:D}|{entry.FeedbackLevelKey.Trim()}|" +
               $"{entry.StoryRouteId:D}|{entry.ReaderName.Trim()}";
    }

    /// <summary>A copy whose collections are its own; receipts, groups and questions are immutable and shared.</summary>
    public BetaFeedbackManager CloneShallow() => new(this);

    // ---------- imports ----------

    /// <summary>
    /// Files one import as a new receipt under <paramref name="feedbackGroupId"/>, at the end of the
    /// display order, and reports how many of its responses are new and how many replace earlier ones.
    /// </summary>
    public BetaFeedbackImportSummary ImportReceipt(
        string displayFileName,
        IReadOnlyList<BetaFeedbackEntry> contributions,
        Guid feedbackGroupId,
        DateTimeOffset importedAtUtc,
        Guid receiptId,
        BetaFeedbackImportReport? report = null,
        IReadOnlyList<BetaFeedbackReaderAnnotation>? annotations = null,
        IReadOnlyList<BetaFeedbackQuestionAnswer>? questionAnswers = null)
    {
        ArgumentNullException.ThrowIfNull(contributions);
        HashSet<string> known = EffectiveEntries()
            .Select(item => IdentityKey(item.Entry))
            .ToHashSet(StringComparer.Ordinal);
        int added = 0;
        int updated = 0;
        foreach (string identity in contributions.Select(IdentityKey).Distinct(StringComparer.Ordinal))
        {
            if (known.Contains(identity))
                updated++;
            else
                added++;
        }

        AddReceipt(new BetaFeedbackImportReceipt(
            receiptId,
            feedbackGroupId,
            displayFileName,
            importedAtUtc,
            contributions,
            report,
            annotations,
            questionAnswers));
        return new BetaFeedbackImportSummary(1, added, updated);
    }

    /// <summary>
    /// Imports every batch in turn, each as its own receipt stamped now, and adds up their summaries.
    /// </summary>
    public BetaFeedbackImportSummary ImportMany(IReadOnlyList<BetaFeedbackImportBatch> batches, Guid feedbackGroupId)
    {
        ArgumentNullException.ThrowIfNull(batches);
        DateTimeOffset importedAtUtc = DateTimeOffset.UtcNow;
        var total = new BetaFeedbackImportSummary(0, 0, 0);
        foreach (BetaFeedbackImportBatch batch in batches)
        {
            BetaFeedbackImportSummary summary = ImportReceipt(
                batch.DisplayFileName,
                batch.Contributions,
                feedbackGroupId,
                importedAtUtc,
                Guid.NewGuid(),
                batch.Report,
                batch.Annotations,
                batch.QuestionAnswers);
            total = new BetaFeedbackImportSummary(
                total.ReceiptCount + summary.ReceiptCount,
                total.AddedCount + summary.AddedCount,
                total.UpdatedCount + summary.UpdatedCount);
        }

        return total;
    }

    /// <summary>
    /// Adds a receipt as it stands: at the end of the imports and of the display order, and its
    /// package version at the end of the version order when new. A receipt already on file is refused.
    /// </summary>
    public void AddReceipt(BetaFeedbackImportReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (_receipts.Any(existing => existing.ReceiptId == receipt.ReceiptId))
            throw new InvalidOperationException($"Import receipt {receipt.ReceiptId} is already on file.");

        _receipts.Add(receipt);
        if (!_receiptOrder.Contains(receipt.ReceiptId))
            _receiptOrder.Add(receipt.ReceiptId);
        if (VersionOf(receipt) is { } versionId && !_versionOrder.Contains(versionId))
            _versionOrder.Add(versionId);
    }

    /// <summary>Drops every live receipt and the display order; groups, questions and triage stay.</summary>
    public void Clear()
    {
        _receipts.Clear();
        _receiptOrder.Clear();
    }

    /// <summary>Drops every response for the workspace; a receipt left with nothing is dropped too.</summary>
    public void ClearWorkspace(Guid workspaceId) =>
        RemoveContributions(_ => true, entry => entry.WorkspaceId == workspaceId);

    /// <summary>Drops every receipt filed under the group.</summary>
    public void ClearGroup(Guid feedbackGroupId)
    {
        foreach (BetaFeedbackImportReceipt receipt in _receipts.Where(receipt => receipt.FeedbackGroupId == feedbackGroupId).ToList())
            RemoveLive(receipt.ReceiptId);
    }

    /// <summary>Drops the group's responses for the workspace; a receipt left with nothing is dropped too.</summary>
    public void ClearGroup(Guid feedbackGroupId, Guid workspaceId) =>
        RemoveContributions(receipt => receipt.FeedbackGroupId == feedbackGroupId, entry => entry.WorkspaceId == workspaceId);

    // ---------- groups ----------

    public void AddGroup(BetaFeedbackGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (_groups.Any(existing => existing.Id == group.Id))
            throw new InvalidOperationException($"Feedback group {group.Id} is already on file.");
        _groups.Add(group);
    }

    public BetaFeedbackGroup CreateGroup(string name, Guid groupId)
    {
        var group = new BetaFeedbackGroup(groupId, name);
        AddGroup(group);
        return group;
    }

    /// <summary>
    /// Removes the group; its receipts stay on file with no group. Returns false when the group is
    /// not on file.
    /// </summary>
    public bool DeleteGroup(Guid groupId)
    {
        int index = _groups.FindIndex(group => group.Id == groupId);
        if (index < 0)
            return false;

        _groups.RemoveAt(index);
        for (int receiptIndex = 0; receiptIndex < _receipts.Count; receiptIndex++)
        {
            if (_receipts[receiptIndex].FeedbackGroupId == groupId)
                _receipts[receiptIndex] = _receipts[receiptIndex].MoveToGroup(Guid.Empty);
        }

        return true;
    }

    public void ClearGroups() => _groups.Clear();

    /// <summary>Returns false when the group is not on file or the name is blank.</summary>
    public bool RenameGroup(Guid groupId, string name)
    {
        int index = _groups.FindIndex(group => group.Id == groupId);
        if (index < 0 || string.IsNullOrWhiteSpace(name))
            return false;

        _groups[index] = new BetaFeedbackGroup(groupId, name);
        return true;
    }

    /// <summary>Moves the group to <paramref name="destinationIndex"/>, clamped to the list.</summary>
    public void MoveGroup(Guid groupId, int destinationIndex)
    {
        int index = _groups.FindIndex(group => group.Id == groupId);
        if (index < 0)
            return;

        BetaFeedbackGroup group = _groups[index];
        _groups.RemoveAt(index);
        _groups.Insert(Math.Clamp(destinationIndex, 0, _groups.Count), group);
    }

    /// <summary>Names compare trimmed and ignoring case.</summary>
    public bool HasGroupNamed(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && _groups.Any(group => string.Equals(group.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The group of a live receipt (<see cref="Guid.Empty"/> for none), or null when the receipt is not live.</summary>
    public Guid? FindGroupForReceipt(Guid receiptId) =>
        _receipts.FirstOrDefault(receipt => receipt.ReceiptId == receiptId)?.FeedbackGroupId;

    /// <summary>
    /// Files a live receipt under another group. With a relative receipt it is placed before or after
    /// that one in the display order; with <paramref name="appendToDestination"/> it moves after the
    /// destination's last receipt; otherwise it keeps its place.
    /// </summary>
    public void MoveReceiptToGroup(
        Guid receiptId,
        Guid feedbackGroupId,
        Guid? relativeReceiptId = null,
        bool placeAfter = false,
        bool appendToDestination = false)
    {
        int index = _receipts.FindIndex(receipt => receipt.ReceiptId == receiptId);
        if (index < 0)
            throw new InvalidOperationException($"Import receipt {receiptId} is not on file.");

        _receipts[index] = _receipts[index].MoveToGroup(feedbackGroupId);

        if (relativeReceiptId is { } relativeId && relativeId != receiptId)
        {
            _receiptOrder.Remove(receiptId);
            int anchor = _receiptOrder.IndexOf(relativeId);
            _receiptOrder.Insert(anchor < 0 ? _receiptOrder.Count : anchor + (placeAfter ? 1 : 0), receiptId);
        }
        else if (appendToDestination)
        {
            _receiptOrder.Remove(receiptId);
            int last = _receiptOrder.FindLastIndex(id => FindGroupForReceipt(id) == feedbackGroupId);
            _receiptOrder.Insert(last < 0 ? _receiptOrder.Count : last + 1, receiptId);
        }
    }

    /// <summary>
    /// Puts the display order back: the listed live receipts first, in the given order, then any live
    /// receipt the list leaves out, in its current order.
    /// </summary>
    public void RestoreReceiptOrder(IReadOnlyList<Guid> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        HashSet<Guid> live = _receipts.Select(receipt => receipt.ReceiptId).ToHashSet();
        List<Guid> restored = order.Where(live.Contains).Distinct().ToList();
        restored.AddRange(_receiptOrder.Where(id => live.Contains(id) && !restored.Contains(id)));
        restored.AddRange(_receipts.Select(receipt => receipt.ReceiptId).Where(id => !restored.Contains(id)));
        _receiptOrder.Clear();
        _receiptOrder.AddRange(restored);
    }

    // ---------- recycle ----------

    /// <summary>
    /// Moves a live receipt to the recycled imports, remembering its display position
    /// (<paramref name="originalIndex"/> when given). A given <paramref name="receipt"/> is the record
    /// kept in the bin, in place of the live one.
    /// </summary>
    public void RecycleReceipt(Guid receiptId, DateTimeOffset recycledAtUtc, int? originalIndex, BetaFeedbackImportReceipt? receipt)
    {
        BetaFeedbackImportReceipt live = _receipts.FirstOrDefault(candidate => candidate.ReceiptId == receiptId)
            ?? throw new InvalidOperationException($"Import receipt {receiptId} is not on file.");
        int index = originalIndex ?? _receiptOrder.IndexOf(receiptId);
        RemoveLive(receiptId);
        _recycled.RemoveAll(recycled => recycled.ReceiptId == receiptId);
        _markedForDestruction.Remove(receiptId);
        _recycled.Add(new BetaFeedbackRecycledImport(receipt ?? live, Math.Max(0, index), recycledAtUtc));
    }

    /// <summary>Puts a recycled receipt back on file at its remembered display position.</summary>
    public void RestoreRecycledReceipt(Guid receiptId)
    {
        BetaFeedbackRecycledImport recycled = FindRecycledReceipt(receiptId)
            ?? throw new InvalidOperationException($"Import receipt {receiptId} is not in the restore bin.");
        _recycled.Remove(recycled);
        _markedForDestruction.Remove(receiptId);
        _receipts.Add(recycled.Receipt);
        _receiptOrder.Remove(receiptId);
        _receiptOrder.Insert(Math.Clamp(recycled.OriginalReceiptOrderIndex, 0, _receiptOrder.Count), receiptId);
        if (VersionOf(recycled.Receipt) is { } versionId && !_versionOrder.Contains(versionId))
            _versionOrder.Add(versionId);
    }

    public BetaFeedbackRecycledImport? FindRecycledReceipt(Guid receiptId) =>
        _recycled.FirstOrDefault(recycled => recycled.ReceiptId == receiptId);

    public void AddRecycledReceipt(BetaFeedbackRecycledImport recycledImport)
    {
        ArgumentNullException.ThrowIfNull(recycledImport);
        _recycled.RemoveAll(recycled => recycled.ReceiptId == recycledImport.ReceiptId);
        _recycled.Add(recycledImport);
    }

    public void ClearRecycledReceipts()
    {
        _recycled.Clear();
        _markedForDestruction.Clear();
    }

    /// <summary>
    /// Hides recycled imports from <see cref="VisibleRecycledReceipts"/>; they stay in
    /// <see cref="RecycledReceipts"/> until the project drops them. Ids not in the bin are skipped.
    /// </summary>
    public void MarkRecycledReceiptsForDestruction(IReadOnlyCollection<Guid> receiptIds)
    {
        ArgumentNullException.ThrowIfNull(receiptIds);
        foreach (Guid receiptId in receiptIds)
        {
            if (FindRecycledReceipt(receiptId) is not null)
                _markedForDestruction.Add(receiptId);
        }
    }

    // ---------- package versions ----------

    /// <summary>The version a package artifact belongs to: each published package is its own version.</summary>
    public Guid ResolveVersion(Guid artifactId) => artifactId;

    /// <summary>The live receipts whose responses answer the version, in import order.</summary>
    public IReadOnlyList<BetaFeedbackImportReceipt> FindReceiptsForVersion(Guid versionId) =>
        versionId == Guid.Empty
            ? []
            : _receipts.Where(receipt => VersionOf(receipt) == versionId).ToList();

    public Guid? FindVersionForReceipt(Guid receiptId) =>
        _receipts.FirstOrDefault(receipt => receipt.ReceiptId == receiptId) is { } receipt ? VersionOf(receipt) : null;

    /// <summary>The group of the version's first receipt, or null when the version has none.</summary>
    public Guid? FindGroupForVersion(Guid versionId) =>
        FindReceiptsForVersion(versionId).FirstOrDefault()?.FeedbackGroupId;

    /// <summary>The versions with a receipt in the group, in version order.</summary>
    public IReadOnlyList<Guid> VersionIdsForGroup(Guid feedbackGroupId)
    {
        HashSet<Guid> inGroup = _receipts
            .Where(receipt => receipt.FeedbackGroupId == feedbackGroupId)
            .Select(VersionOf)
            .OfType<Guid>()
            .ToHashSet();
        return _versionOrder.Where(inGroup.Contains)
            .Concat(inGroup.Where(versionId => !_versionOrder.Contains(versionId)))
            .ToList();
    }

    /// <summary>
    /// Files every receipt of the version under the group; with a relative version the version is
    /// placed before or after it in the version order.
    /// </summary>
    public void MoveVersionToGroup(Guid versionId, Guid feedbackGroupId, Guid? relativeVersionId = null, bool placeAfter = false)
    {
        foreach (BetaFeedbackImportReceipt receipt in FindReceiptsForVersion(versionId))
            MoveReceiptToGroup(receipt.ReceiptId, feedbackGroupId);

        if (relativeVersionId is { } relativeId && relativeId != versionId)
        {
            _versionOrder.Remove(versionId);
            int anchor = _versionOrder.IndexOf(relativeId);
            _versionOrder.Insert(anchor < 0 ? _versionOrder.Count : anchor + (placeAfter ? 1 : 0), versionId);
        }
    }

    /// <summary>The listed versions first, in the given order, then any other known version in its current order.</summary>
    public void RestoreVersionOrder(IReadOnlyList<Guid> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        List<Guid> restored = order.Where(versionId => versionId != Guid.Empty).Distinct().ToList();
        restored.AddRange(_versionOrder.Where(versionId => !restored.Contains(versionId)));
        _versionOrder.Clear();
        _versionOrder.AddRange(restored);
    }

    /// <summary>Renames a live receipt's package; a blank name clears it.</summary>
    public void SetReceiptPackageName(Guid receiptId, string? packageName)
    {
        int index = _receipts.FindIndex(receipt => receipt.ReceiptId == receiptId);
        if (index < 0)
            throw new InvalidOperationException($"Import receipt {receiptId} is not on file.");
        _receipts[index] = _receipts[index].WithPackageName(packageName);
    }

    // ---------- response targets ----------

    /// <summary>
    /// Aims every response for <paramref name="fromTargetId"/> at <paramref name="toTargetId"/> and
    /// returns, per receipt, the positions of the responses it moved.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<int>> RetargetResponses(Guid fromTargetId, Guid toTargetId)
    {
        var moved = new Dictionary<Guid, IReadOnlyList<int>>();
        for (int index = 0; index < _receipts.Count; index++)
        {
            BetaFeedbackImportReceipt receipt = _receipts[index];
            int[] positions = receipt.Contributions
                .Select((entry, position) => (entry, position))
                .Where(item => item.entry.TargetId == fromTargetId)
                .Select(item => item.position)
                .ToArray();
            if (positions.Length == 0)
                continue;

            _receipts[index] = receipt.WithRetargetedContributions(positions, toTargetId);
            moved[receipt.ReceiptId] = positions;
        }

        return moved;
    }

    /// <summary>Aims the responses <see cref="RetargetResponses"/> moved back at <paramref name="fromTargetId"/>.</summary>
    public void RestoreResponseTargets(IReadOnlyDictionary<Guid, IReadOnlyList<int>> moved, Guid fromTargetId)
    {
        ArgumentNullException.ThrowIfNull(moved);
        for (int index = 0; index < _receipts.Count; index++)
        {
            if (moved.TryGetValue(_receipts[index].ReceiptId, out IReadOnlyList<int>? positions))
                _receipts[index] = _receipts[index].WithRetargetedContributions(positions.ToArray(), fromTargetId);
        }
    }

    // ---------- reader questions ----------

    /// <summary>
    /// Adds the question, or replaces the one with its id in place. Returns the replaced question,
    /// or null when it was added.
    /// </summary>
    public BetaReaderQuestion? SetReaderQuestion(BetaReaderQuestion question)
    {
        ArgumentNullException.ThrowIfNull(question);
        int index = IndexOfReaderQuestion(question.Id);
        if (index < 0)
        {
            _readerQuestions.Add(question);
            return null;
        }

        BetaReaderQuestion replaced = _readerQuestions[index];
        _readerQuestions[index] = question;
        return replaced;
    }

    /// <summary>Returns false when no question has the id.</summary>
    public bool RemoveReaderQuestion(Guid questionId) =>
        _readerQuestions.RemoveAll(question => question.Id == questionId) > 0;

    /// <summary>
    /// Puts a question back at <paramref name="index"/> (clamped), replacing any question with the
    /// same id.
    /// </summary>
    public void RestoreReaderQuestion(BetaReaderQuestion question, int index)
    {
        ArgumentNullException.ThrowIfNull(question);
        _readerQuestions.RemoveAll(existing => existing.Id == question.Id);
        _readerQuestions.Insert(Math.Clamp(index, 0, _readerQuestions.Count), question);
    }

    public int IndexOfReaderQuestion(Guid questionId) =>
        _readerQuestions.FindIndex(question => question.Id == questionId);

    public void ClearReaderQuestions() => _readerQuestions.Clear();

    public void SetReaderSheetSelections(BetaReaderSheetSelections selections) =>
        _readerSheetSelections = selections ?? throw new ArgumentNullException(nameof(selections));

    // ---------- triage ----------

    public BetaFeedbackTriage TriageFor(BetaFeedbackDispositionKey key) =>
        _dispositions.TryGetValue(key, out BetaFeedbackTriage triage) ? triage : BetaFeedbackTriage.None;

    public BetaFeedbackDisposition DispositionFor(BetaFeedbackDispositionKey key) => TriageFor(key).Status;

    public string NoteFor(BetaFeedbackDispositionKey key) => TriageFor(key).Note;

    /// <summary>Stores the triage; an empty triage removes the item's entry.</summary>
    public void SetTriage(BetaFeedbackDispositionKey key, BetaFeedbackTriage triage)
    {
        if (triage.IsEmpty)
            _dispositions.Remove(key);
        else
            _dispositions[key] = triage;
    }

    /// <summary>Loads one stored triage; an empty one is not kept.</summary>
    public void AddTriage(BetaFeedbackDispositionKey key, BetaFeedbackTriage triage) => SetTriage(key, triage);

    public void ClearDispositions() => _dispositions.Clear();

    // ---------- helpers ----------

    /// <summary>
    /// The latest response of each identity: receipts are read oldest import first, so a later
    /// import's response replaces an earlier one, and the result keeps first-appearance order.
    /// </summary>
    private List<(Guid ReceiptId, BetaFeedbackEntry Entry)> EffectiveEntries()
    {
        var order = new List<string>();
        var latest = new Dictionary<string, (Guid ReceiptId, BetaFeedbackEntry Entry)>(StringComparer.Ordinal);
        IEnumerable<BetaFeedbackImportReceipt> chronological = _receipts
            .Select((receipt, index) => (receipt, index))
            .OrderBy(item => item.receipt.ImportedAtUtc)
            .ThenBy(item => item.index)
            .Select(item => item.receipt);
        foreach (BetaFeedbackImportReceipt receipt in chronological)
        {
            foreach (BetaFeedbackEntry entry in receipt.Contributions)
            {
                string identity = IdentityKey(entry);
                if (!latest.ContainsKey(identity))
                    order.Add(identity);
                latest[identity] = (receipt.ReceiptId, entry);
            }
        }

        return order.Select(identity => latest[identity]).ToList();
    }

    private static string IdentityKey(BetaFeedbackEntry entry) => CommentIdentity(entry).ToUpperInvariant();

    private static Guid? VersionOf(BetaFeedbackImportReceipt receipt)
    {
        Guid artifactId = receipt.Contributions.Select(entry => entry.ArtifactId)
            .Concat(receipt.Annotations.Select(annotation => annotation.ArtifactId))
            .FirstOrDefault(candidate => candidate != Guid.Empty);
        return artifactId == Guid.Empty ? null : artifactId;
    }

    private void RemoveLive(Guid receiptId)
    {
        _receipts.RemoveAll(receipt => receipt.ReceiptId == receiptId);
        _receiptOrder.Remove(receiptId);
    }

    private void RemoveContributions(Func<BetaFeedbackImportReceipt, bool> receiptFilter, Func<BetaFeedbackEntry, bool> entryFilter)
    {
        for (int index = _receipts.Count - 1; index >= 0; index--)
        {
            BetaFeedbackImportReceipt receipt = _receipts[index];
            if (!receiptFilter(receipt) || !receipt.Contributions.Any(entryFilter))
                continue;

            BetaFeedbackEntry[] kept = receipt.Contributions.Where(entry => !entryFilter(entry)).ToArray();
            if (kept.Length == 0 && receipt.Annotations.Count == 0 && receipt.QuestionAnswers.Count == 0)
                RemoveLive(receipt.ReceiptId);
            else
                _receipts[index] = receipt.WithContributions(kept);
        }
    }
}
