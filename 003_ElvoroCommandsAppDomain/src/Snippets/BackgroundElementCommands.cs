/*
 * Defines undoable commands that delete, recolor, restyle, reorder and move background annotation
 * elements on a corkboard, plus group commands that split a mixed selection into a snippet child
 * and a background child. Every command reaches its CorkboardManager through a resolver delegate,
 * so a shadow copy can point the same logic at a cloned manager. Validation hooks look elements up
 * by id and throw HighLevelValidateException when one is gone, and admission hooks capture the
 * before-state that undo later writes back. Execute and undo rely on those captured fields, so
 * each instance keeps state between its validation, execution and undo calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Commands.AppDomain.Snippets;

/// <summary>
/// Removes a group of corkboard background annotation elements in one
/// command. The requested ids are resolved to stored element references
/// during validation. The original index of each removed element is captured
/// and restored in undo in ascending order.
/// </summary>
public sealed class CorkboardBackgroundRemoveManyCommand : Command
{
  /// <summary>
  /// Called on every step rather than cached, so each step works on whatever manager the delegate
  /// returns at that moment.
  /// </summary>
  private readonly Func<CorkboardManager> mResolve;
  private readonly IReadOnlyList<Guid> mElementIds;
  /// <summary>
  /// Filled in ValidateAdmission from the full list before any removal, keyed by element id.
  /// </summary>
  private readonly Dictionary<Guid, int> _originalIndexes = new();
  /// <summary>
  /// Holds the stored element instances found during resolution; execute and undo reinsert these
  /// same references, not copies.
  /// </summary>
  [CreationOwned] private IReadOnlyList<CorkboardBackgroundElement> _removed = Array.Empty<
    CorkboardBackgroundElement
  >();

  /// <summary>
  /// Initializes a command for a group of background elements removed together.
  /// </summary>
  public CorkboardBackgroundRemoveManyCommand(
    Func<CorkboardManager> resolve,
    IReadOnlyList<Guid> elementIds
  )
  {
    mResolve = resolve;
    mElementIds = elementIds;
  }

  /// <summary>
  /// Keeps only the ids of the given elements; ValidateResolution looks them up again in the
  /// manager, so the instances passed here are not what gets removed.
  /// </summary>
  public CorkboardBackgroundRemoveManyCommand(
    Func<CorkboardManager> resolve,
    IReadOnlyList<CorkboardBackgroundElement> elements
  )
    : this(resolve, elements.Select(element => element.Id).ToList()) { }

  public override string DisplayLabel => "Delete background annotations";

  public override ChangeSet DescribeChanges() =>
    CommandChangeScope.Describe<CorkboardBackgroundElement>(
      ChangeAspects.Lifecycle | ChangeAspects.Layout | ChangeAspects.Ordering);

  /// <summary>
  /// An empty id list means no work, so nothing is looked up or removed.
  /// </summary>
  protected override bool HasWork() => mElementIds.Count > 0;

  /// <summary>
  /// Clones the manager once and captures that clone, so every step of the shadow command acts on
  /// the same copy.
  /// </summary>
  protected override Command CreateShadowCommand()
  {
    var mgrClone = mResolve().CloneDeep();
    return new CorkboardBackgroundRemoveManyCommand(() => mgrClone, mElementIds);
  }

  /// <summary>
  /// Any unknown id fails the whole command before anything is removed.
  /// </summary>
  protected override void ValidateResolution()
  {
    var manager = mResolve();
    _removed = mElementIds
      .Select(id =>
        manager.FindBackgroundElement(id) ?? throw new HighLevelValidateException(
          "A background element is missing."))
      .ToList();
  }

  /// <summary>
  /// Indexes are read before execution, so each one is the element's position in the list as it
  /// stood before the group was removed.
  /// </summary>
  protected override void ValidateAdmission()
  {
    var manager = mResolve();
    foreach (var element in _removed)
      _originalIndexes[element.Id] = manager.BackgroundElements.IndexOf(element);
  }

  /// <summary>
  /// Removes by reference, one element at a time, in the order the ids were given.
  /// </summary>
  protected override void DoExecute()
  {
    var manager = mResolve();
    foreach (var element in _removed)
      manager.RemoveBackgroundElement(element);
  }

  protected override void PrepareUndo() { }

  /// <summary>
  /// Inserts in ascending original index so earlier inserts move later positions back into place:
  /// from [A,B,C,D] with B (1) and D (3) removed, the list is [A,C]; inserting B at 1 gives
  /// [A,B,C], then D at 3 gives [A,B,C,D]. The clamp keeps an index within 0..Count if the list has
  /// since shrunk, so the element is appended instead.
  /// </summary>
  protected override void DoUndo()
  {
    var elements = mResolve().BackgroundElements;
    foreach (var element in _removed.OrderBy(element => _originalIndexes[element.Id]))
      elements.Insert(
        Math.Clamp(
          _originalIndexes[element.Id],
          0,
          elements.Count),
        element);
  }
}

/// <summary>
/// Recolors a corkboard background annotation element's owned ItemColor so
/// corkboard-view visual settings can recolor annotations independently of
/// snippets.
/// </summary>
public sealed class CorkboardBackgroundColorCommand : Command
{
  private readonly Func<CorkboardManager> mResolve;
  private readonly Guid mId;
  private readonly ItemColor mFrom;
  private readonly ItemColor mTo;

  public CorkboardBackgroundColorCommand(
    Func<CorkboardManager> resolve,
    Guid id,
    ItemColor from,
    ItemColor to
  )
  {
    mResolve = resolve;
    mId = id;
    mFrom = from;
    mTo = to;
  }

  public override string DisplayLabel => "Recolor background annotation";

  public override ChangeSet DescribeChanges() =>
    CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Metadata);

  /// <summary>
  /// Compares the two colors given by the caller, not the element's current color.
  /// </summary>
  protected override bool HasWork() => mFrom != mTo;

  /// <summary>
  /// The shadow's resolver clones the live manager each time it is called, so each step of the
  /// shadow sees a fresh copy of the live state.
  /// </summary>
  protected override Command CreateShadowCommand() => new CorkboardBackgroundColorCommand(
    () => mResolve().CloneDeep(),
    mId,
    mFrom,
    mTo);

  protected override void ValidateResolution()
  {
    if (mResolve().FindBackgroundElement(mId) is null)
      throw new HighLevelValidateException("Background element is missing.");
  }

  /// <summary>
  /// The null-forgiving lookup depends on ValidateResolution having found the element.
  /// </summary>
  protected override void DoExecute() => mResolve().FindBackgroundElement(mId)!.Color = mTo;

  /// <summary>
  /// Checks the element still exists so the null-forgiving lookup in DoUndo holds.
  /// </summary>
  protected override void PrepareUndo()
  {
    if (mResolve().FindBackgroundElement(mId) is null)
      throw new HighLevelValidateException("Background element is missing.");
  }

  protected override void DoUndo() => mResolve().FindBackgroundElement(mId)!.Color = mFrom;
}

/// <summary>
/// Updates a background annotation text element's presentation options without
/// touching its lineage, provenance, or geometry.
/// </summary>
public sealed class CorkboardBackgroundTextStyleCommand : Command
{
  private readonly Func<CorkboardManager> mResolve;
  private readonly Guid mId;
  private readonly CorkboardBackgroundTextStyle mFrom;
  private readonly CorkboardBackgroundTextStyle mTo;

  public CorkboardBackgroundTextStyleCommand(
    Func<CorkboardManager> resolve,
    Guid id,
    CorkboardBackgroundTextStyle from,
    CorkboardBackgroundTextStyle to
  )
  {
    mResolve = resolve;
    mId = id;
    mFrom = from;
    mTo = to;
  }

  public override string DisplayLabel => "Format background annotation";

  public override ChangeSet DescribeChanges() =>
    CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Metadata);

  protected override Command CreateShadowCommand() => new CorkboardBackgroundTextStyleCommand(
    () => mResolve().CloneDeep(),
    mId,
    mFrom,
    mTo);

  /// <summary>
  /// Equal styles mean no work; the comparison uses the style type's own equality.
  /// </summary>
  protected override bool HasWork() => mFrom != mTo;

  protected override void ValidateResolution()
  {
    if (mResolve().FindBackgroundElement(mId) is null)
      throw new HighLevelValidateException("Background element is missing.");
  }

  protected override void DoExecute() =>
    mResolve().FindBackgroundElement(mId)!.TextStyle = mTo;

  protected override void PrepareUndo()
  {
    if (mResolve().FindBackgroundElement(mId) is null)
      throw new HighLevelValidateException("Background element is missing.");
  }

  protected override void DoUndo() =>
    mResolve().FindBackgroundElement(mId)!.TextStyle = mFrom;
}

/// <summary>
/// Recolors many corkboard background annotations as one undoable recolor
/// surface.
/// </summary>
public sealed class CorkboardBackgroundColorManyCommand : Command
{
  private readonly Func<CorkboardManager> mResolve;
  /// <summary>
  /// Each tuple pairs an element id with the color it should receive; an id listed twice gets the
  /// later color on execute.
  /// </summary>
  private readonly IReadOnlyList<(Guid Id, ItemColor Color)> mChanges;
  /// <summary>
  /// Captured during admission and read by HasWork and DoUndo, so those calls need admission to
  /// have run first or the dictionary lookup throws.
  /// </summary>
  private readonly Dictionary<Guid, ItemColor> _originalColors = new();

  public CorkboardBackgroundColorManyCommand(
    Func<CorkboardManager> resolve,
    IReadOnlyList<(Guid Id, ItemColor Color)> changes
  )
  {
    mResolve = resolve;
    mChanges = changes;
  }

  public override string DisplayLabel => "Recolor background annotations";

  public override ChangeSet DescribeChanges() =>
    CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Metadata);

  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    foreach (var change in mChanges)
    {
      var id = change.Id;
      var _ = mResolve().FindBackgroundElement(id) ?? throw new HighLevelValidateException(
                  "A background element is missing.");
    }
  }

  /// <summary>
  /// Records each element's color before any change; a repeated id records the same current color
  /// again.
  /// </summary>
  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();
    foreach (var change in mChanges)
    {
      var id = change.Id;
      var element = mResolve().FindBackgroundElement(id) ?? throw new HighLevelValidateException(
                      "A background element is missing.");
      _originalColors[id] = element.Color;
    }
  }

  /// <summary>
  /// True if at least one element would actually change color, so a snapshot that matches current
  /// colors is no work.
  /// </summary>
  protected override bool HasWork() =>
    mChanges.Any(change => _originalColors[change.Id] != change.Color);

  protected override Command CreateShadowCommand()
  {
    var shadow = mResolve().CloneDeep();
    return new CorkboardBackgroundColorManyCommand(() => shadow, mChanges);
  }

  /// <summary>
  /// Resolves the manager again for each change and looks up by id, relying on resolution having
  /// confirmed every id exists.
  /// </summary>
  protected override void DoExecute()
  {
    foreach (var change in mChanges)
    {
      var id = change.Id;
      var color = change.Color;
      mResolve().FindBackgroundElement(id)!.Color = color;
    }
  }

  /// <summary>
  /// Fails before any color is restored if an element has disappeared, so undo never changes only
  /// part of the group.
  /// </summary>
  protected override void PrepareUndo()
  {
    var manager = mResolve();
    foreach (var change in mChanges)
    {
      var id = change.Id;
      if (manager.FindBackgroundElement(id) is null)
        throw new HighLevelValidateException("A background element is missing.");
    }
  }

  /// <summary>
  /// Writes back the color captured in admission for each id, ignoring the target colors.
  /// </summary>
  protected override void DoUndo()
  {
    var manager = mResolve();
    foreach (var change in mChanges)
    {
      var id = change.Id;
      manager.FindBackgroundElement(id)!.Color = _originalColors[id];
    }
  }
}

/// <summary>
/// Z-order command for corkboard background elements. Ordering is computed
/// among elements of the same kind: admission captures the element's original
/// index and the kind's original order, and computes the drop index from the
/// action. Execution moves the element within its kind's slots only, and undo
/// restores the captured per-kind ordering.
/// </summary>
public sealed class ShiftBackgroundElementCommand : Command
{
  private readonly Func<CorkboardManager> mResolve;
  private readonly Guid mId;
  private readonly ZOrderAction mAction;
  /// <summary>
  /// Position among elements of the same kind only, not in the full background list; -1 until
  /// admission.
  /// </summary>
  private int _originalTierIndex;
  private int _dropTierIndex;
  private CorkboardBackgroundElementKind _kind;
  /// <summary>
  /// Ids of the kind's elements in their stored order at admission; both execute and undo build on
  /// this list.
  /// </summary>
  private readonly List<Guid> _originalTierOrder = new();

  /// <summary>
  /// Initializes a command for the supplied action.
  /// </summary>
  public ShiftBackgroundElementCommand(
    Func<CorkboardManager> resolve,
    Guid id,
    ZOrderAction action
  )
  {
    mResolve = resolve;
    mId = id;
    mAction = action;
    // Both indexes start equal, so HasWork reports no work until admission computes them.
    _originalTierIndex = -1;
    _dropTierIndex = -1;
  }

  public override string DisplayLabel =>
    mAction switch
    {
      ZOrderAction.BringToFront => "Bring to front",
      ZOrderAction.BringForward => "Bring forward",
      ZOrderAction.SendBackward => "Send backward",
      ZOrderAction.SendToBack => "Send to back",
      _ => "Reorder background annotation"
    };

  public override ChangeSet DescribeChanges() =>
    CommandChangeScope.Describe<CorkboardBackgroundElement>(
      ChangeAspects.Layout | ChangeAspects.Ordering);

  /// <summary>
  /// Moving to the slot an element already holds is no work.
  /// </summary>
  protected override bool HasWork() => _dropTierIndex != _originalTierIndex;

  /// <summary>
  /// Builds a shadow with fresh admission state whose resolver clones the live manager on each
  /// call.
  /// </summary>
  protected override Command CreateShadowCommand() =>
    new ShiftBackgroundElementCommand(() => mResolve().CloneDeep(), mId, mAction);

  protected override void ValidateResolution()
  {
    if (mResolve().FindBackgroundElement(mId) is null)
      throw new HighLevelValidateException("Background element is missing.");
  }

  /// <summary>
  /// Elements of other kinds are left out, so index and drop index count only within the element's
  /// own kind.
  /// </summary>
  protected override void ValidateAdmission()
  {
    var manager = mResolve();
    var element = manager.FindBackgroundElement(mId)
                  ?? throw new HighLevelValidateException("Background element is missing.");
    _kind = element.Kind;
    // Keeps the stored list order, so a tier index is the element's rank among its kind from back
    // to front in that list.
    var tier = manager.BackgroundElements.Where(candidate => candidate.Kind == _kind).ToList();
    _originalTierIndex = tier.IndexOf(element);
    _dropTierIndex = ZOrderMath.ComputeDropIndex(_originalTierIndex, tier.Count, mAction);
    _originalTierOrder.Clear();
    _originalTierOrder.AddRange(tier.Select(candidate => candidate.Id));
  }

  /// <summary>
  /// Rebuilds the order from the admission snapshot, not the current list. With kind K elements A,
  /// B, C (tier indexes 0, 1, 2), moving A with drop index 2: removing index 0 gives [B,C],
  /// inserting A at 2 gives [B,C,A].
  /// </summary>
  protected override void DoExecute()
  {
    var manager = mResolve();
    var target = new List<Guid>(_originalTierOrder);
    target.RemoveAt(_originalTierIndex);
    // The clamp keeps an index beyond the shortened list in range, which places the element last.
    target.Insert(Math.Clamp(_dropTierIndex, 0, target.Count), mId);
    ApplyTierOrder(manager, target);
  }

  /// <summary>
  /// Every id captured at admission must still be present in this kind, or undo would fail
  /// part-way.
  /// </summary>
  protected override void PrepareUndo()
  {
    var manager = mResolve();
    var current = manager.BackgroundElements.Where(element => element.Kind == _kind)
      .ToDictionary(element => element.Id);
    foreach (var id in _originalTierOrder)
      if (!current.ContainsKey(id))
        throw new HighLevelValidateException(
          "A background element in the tier order is missing.");
  }

  protected override void DoUndo() => ApplyTierOrder(mResolve(), _originalTierOrder);

  /// <summary>
  /// Writes elements back only into slots already held by this kind: with stored list [A,X,B,C]
  /// where X is another kind and order [B,C,A], the result is [B,X,C,A], leaving X in place.
  /// </summary>
  private void ApplyTierOrder(CorkboardManager manager, IReadOnlyList<Guid> tierOrder)
  {
    var elementsById = manager.BackgroundElements.Where(element => element.Kind == _kind)
      .ToDictionary(element => element.Id);
    var orderedElements = tierOrder.Select(elementId =>
    {
      if (!elementsById.TryGetValue(elementId, out var element))
        throw new HighLevelValidateException(
          "A background element in the tier order is missing.");
      return element;
    }).ToList();
    // Replace elements within this kind's slots only so the positions of
    // other kinds in the stored list are preserved.
    var iOrdered = 0;
    // Walks the stored list in order, taking the next element from the ordered list for each slot
    // of this kind.
    for (var i = 0; i < manager.BackgroundElements.Count; i++)
      if (manager.BackgroundElements[i].Kind == _kind)
        manager.BackgroundElements[i] = orderedElements[iOrdered++];
  }
}

/// <summary>
/// Applies a mixed selection move to corkboard-local state as one host
/// command: snippet placement uses one SnippetMoveCommand and
/// background-element geometry uses one CorkboardBackgroundBoundsManyCommand.
/// </summary>
public sealed class CorkboardMixedMoveCommand : GroupCommand
{
  private readonly Func<CorkboardManager> mResolveManager;
  private readonly IReadOnlyDictionary<Guid,
    (Rect Before, Rect After)> mSnippetMoves;
  private readonly IReadOnlyDictionary<Guid,
    (Rect Before, Rect After)> mBackgroundMoves;

  public CorkboardMixedMoveCommand(
    Func<CorkboardManager> resolveManager,
    IReadOnlyDictionary<Guid,
      (Rect Before, Rect After)> snippetMoves,
    IReadOnlyDictionary<Guid,
      (Rect Before, Rect After)> backgroundMoves
  )
  {
    mResolveManager = resolveManager;
    mSnippetMoves = snippetMoves;
    mBackgroundMoves = backgroundMoves;
  }

  public override string DisplayLabel => "Move selection";

  protected override Command CreateShadowCommand()
  {
    var shadow = mResolveManager().CloneDeep();
    return new CorkboardMixedMoveCommand(() => shadow, mSnippetMoves, mBackgroundMoves);
  }

  /// <summary>
  /// Adds the snippet child before the background child; an empty map adds no child, and both
  /// children share this command's resolver.
  /// </summary>
  protected override void PopulateCommands()
  {
    if (mSnippetMoves.Count > 0)
      AddCommand(new SnippetMoveCommand(mResolveManager, mSnippetMoves));
    if (mBackgroundMoves.Count > 0)
      AddCommand(new CorkboardBackgroundBoundsManyCommand(
        mResolveManager,
        mBackgroundMoves));
  }
}

/// <summary>
/// Applies a mixed recolor snapshot to corkboard-local state as one host
/// command: snippet colors flow through SnippetRecolorCommand and
/// background-element colors flow through CorkboardBackgroundColorManyCommand,
/// both owned here.
/// </summary>
public sealed class CorkboardMixedRecolorCommand : GroupCommand
{
  private readonly Func<CorkboardManager> mResolveManager;
  private readonly IReadOnlyList<(Guid Id, ItemColor Color)> mSnippetChanges;
  private readonly IReadOnlyList<(Guid Id, ItemColor Color)> mBackgroundChanges;

  public CorkboardMixedRecolorCommand(
    Func<CorkboardManager> resolveManager,
    IReadOnlyList<(Guid Id, ItemColor Color)> snippetChanges,
    IReadOnlyList<(Guid Id, ItemColor Color)> backgroundChanges
  )
  {
    mResolveManager = resolveManager;
    mSnippetChanges = snippetChanges;
    mBackgroundChanges = backgroundChanges;
  }

  public override string DisplayLabel => "Recolor selection";

  protected override Command CreateShadowCommand()
  {
    // Clones the manager once and hands that clone to both children of the shadow through the same
    // delegate.
    var shadow = mResolveManager().CloneDeep();
    return new CorkboardMixedRecolorCommand(() => shadow, mSnippetChanges, mBackgroundChanges);
  }

  protected override void PopulateCommands()
  {
    if (mSnippetChanges.Count > 0)
      AddCommand(new SnippetRecolorCommand(mResolveManager, mSnippetChanges));
    if (mBackgroundChanges.Count > 0)
      AddCommand(new CorkboardBackgroundColorManyCommand(
        mResolveManager,
        mBackgroundChanges));
  }
}

/// <summary>
/// Removes a mixed deletion id set from corkboard-local state as one host
/// command: snippet ids flow through SnippetRemoveCommand and background
/// elements through CorkboardBackgroundRemoveManyCommand, both owned here.
/// </summary>
public sealed class CorkboardMixedRemoveCommand : GroupCommand
{
  private readonly Func<CorkboardManager> mResolveManager;
  private readonly IReadOnlyList<SnippetId> mSnippetIds;
  private readonly IReadOnlyList<Guid> mBackgroundElementIds;

  public CorkboardMixedRemoveCommand(
    Func<CorkboardManager> resolveManager,
    IReadOnlyList<SnippetId> snippetIds,
    IReadOnlyList<Guid> backgroundElementIds
  )
  {
    mResolveManager = resolveManager;
    mSnippetIds = snippetIds;
    mBackgroundElementIds = backgroundElementIds;
  }

  public CorkboardMixedRemoveCommand(
    Func<CorkboardManager> resolveManager,
    IReadOnlyList<SnippetId> snippetIds,
    IReadOnlyList<CorkboardBackgroundElement> backgroundElements
  )
    : this(resolveManager, snippetIds, backgroundElements.Select(e => e.Id).ToList())
  {
  }

  public override string DisplayLabel => "Delete selection";

  protected override Command CreateShadowCommand()
  {
    // This shadow uses a shallow clone of the manager, unlike the other shadows in this file,
    // which use deep clones.
    var shadow = mResolveManager().CloneShallow();
    return new CorkboardMixedRemoveCommand(() => shadow, mSnippetIds, mBackgroundElementIds);
  }

  protected override void PopulateCommands()
  {
    // Snippets are removed through the snippet child first, then background elements through
    // CorkboardBackgroundRemoveManyCommand; empty lists add no child.
    if (mSnippetIds.Count > 0)
      AddCommand(new SnippetRemoveCommand(mResolveManager, mSnippetIds));
    if (mBackgroundElementIds.Count > 0)
      AddCommand(new CorkboardBackgroundRemoveManyCommand(
        mResolveManager,
        mBackgroundElementIds));
  }
}
