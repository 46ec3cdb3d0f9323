/*
 * Undoable commands that add, remove, move, resize and retitle background frame and label elements
 * on a corkboard. Each command reaches the manager through a resolver delegate instead of holding
 * it. Each checks that its target elements exist in its validation hooks, applies the change in
 * DoExecute and reverses it in DoUndo. Shadow copies run the same command against the manager
 * returned by CloneDeep, so the shadow does not act on the resolved manager itself. The remove
 * command captures the element in ValidateResolution and its position in ValidateAdmission, and
 * its later steps rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Commands.AppDomain.Snippets;

/// <summary>
/// Inserts the caller's element object itself, and undo finds it again by its Id.
/// </summary>
public sealed class CorkboardBackgroundAddCommand : Command
{
   /// <summary>
   /// Called again at every step instead of being cached, so each step acts on whatever manager the
   /// delegate returns at that moment.
   /// </summary>
   private Func<CorkboardManager> resolve;
   private CorkboardBackgroundElement element;

   public CorkboardBackgroundAddCommand(Func<CorkboardManager> resolve, [CreationOwned] CorkboardBackgroundElement element)
   {
      this.resolve = resolve;
      this.element = element;
   }

   /// <summary>
   /// Any kind other than Frame is labelled as a label.
   /// </summary>
   public override string DisplayLabel => element.Kind == CorkboardBackgroundElementKind.Frame
      ? "Add background frame"
      : "Add background label";

   public override ChangeSet DescribeChanges() =>
      CommandChangeScope.Describe<CorkboardBackgroundElement>(
         ChangeAspects.Structure | ChangeAspects.Structure | ChangeAspects.Ordering | ChangeAspects.Lifecycle);

   protected override bool HasWork() => true;
   protected override Command? CreateShadowCommand()
   {
      // The manager is cloned once and captured, so every step of the shadow shares one copy. The
      // element is cloned too, so the shadow never inserts the caller's instance.
      var shadowManager = resolve().CloneDeep();
      return new CorkboardBackgroundAddCommand(() => shadowManager, element.Clone());
   }

   protected override void ValidateAdmission()
   {
      // Rejects an Id that is already present, so the add cannot create a second element with the
      // same Id and the Id lookup in DoUndo finds this element.
      if (resolve().FindBackgroundElement(element.Id) != null)
         throw new HighLevelValidateException("Background element already exists.");
   }

   protected override void DoExecute() => resolve().AddBackgroundElement(element);

   protected override void PrepareUndo()
   {
      // Undo removes by looking the Id up again, so the element must still be there. The throw
      // turns a missing element into a validation failure instead of a null reaching
      // RemoveBackgroundElement.
      if (resolve().FindBackgroundElement(element.Id) == null)
         throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void DoUndo()
   {
      resolve().RemoveBackgroundElement(resolve().FindBackgroundElement(element.Id)!);
   }
}

/// <summary>
/// Keeps the removed element and its list position so that undo can put the same instance back
/// where it was.
/// </summary>
public sealed class CorkboardBackgroundRemoveCommand : Command
{
   private Func<CorkboardManager> resolve;
   private Guid id;
   /// <summary>
   /// Holds -1 until ValidateAdmission records the position, and IndexOf also gives -1 if the
   /// element is not in BackgroundElements.
   /// </summary>
   private int _originalIndex;
   [CreationOwned]
   private CorkboardBackgroundElement? _removed;

   public CorkboardBackgroundRemoveCommand(Func<CorkboardManager> resolve, Guid id)
   {
      this.resolve = resolve;
      this.id = id;
      _originalIndex = -1;
   }

   /// <summary>
   /// Keeps only the Id, so the element is looked up fresh during validation rather than taken from
   /// the argument.
   /// </summary>
   public CorkboardBackgroundRemoveCommand(Func<CorkboardManager> resolve, CorkboardBackgroundElement element)
      : this(resolve, element.Id)
   {
   }

   public override string DisplayLabel => "Delete background annotation";
   public override ChangeSet DescribeChanges() =>
      CommandChangeScope.Describe<CorkboardBackgroundElement>(
         ChangeAspects.Structure | ChangeAspects.Structure | ChangeAspects.Ordering | ChangeAspects.Lifecycle);
   protected override bool HasWork() => true;
   protected override Command? CreateShadowCommand()
   {
      var shadowManager = resolve().CloneDeep();
      // Passes the Id, not the element, so the shadow finds its own element inside the cloned
      // manager.
      return new CorkboardBackgroundRemoveCommand(() => shadowManager, id);
   }

   protected override void ValidateResolution()
   {
      // Stores the element found here. ValidateAdmission, DoExecute and DoUndo all use it through
      // the null-forgiving operator, so they rely on this step having run first.
      _removed = resolve().FindBackgroundElement(id)
         ?? throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void ValidateAdmission() =>
      _originalIndex = resolve().BackgroundElements.IndexOf(_removed!);

   protected override void DoExecute() => resolve().RemoveBackgroundElement(_removed!);
   protected override void PrepareUndo()
   {
   }

   protected override void DoUndo()
   {
      var elements = resolve().BackgroundElements;
      // Reinserts the same instance directly into the list. The clamp keeps the index within
      // 0..Count: an original index of 5 with only 3 elements left inserts at 3, the end, and -1
      // becomes 0.
      elements.Insert(Math.Clamp(_originalIndex, 0, elements.Count), _removed!);
   }
}

/// <summary>
/// Sets a single element's Bounds. Both the old and new rectangles come from the caller and are
/// never read from the element.
/// </summary>
public sealed class CorkboardBackgroundBoundsCommand : Command
{
   private Func<CorkboardManager> resolve;
   private Guid id;
   private Rect from;
   private Rect to;

   public CorkboardBackgroundBoundsCommand(Func<CorkboardManager> resolve, Guid id, Rect from, Rect to)
   {
      this.resolve = resolve;
      this.id = id;
      this.from = from;
      this.to = to;
   }

   public override string DisplayLabel => "Arrange background annotation";
   public override ChangeSet DescribeChanges() =>
      CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Layout);
   /// <summary>
   /// Equal rectangles mean no work, for example a drag that ends where it started.
   /// </summary>
   protected override bool HasWork() => from != to;
   protected override Command? CreateShadowCommand() =>
      new CorkboardBackgroundBoundsCommand(() => resolve().CloneDeep(), id, from, to);

   protected override void ValidateResolution()
   {
      if (resolve().FindBackgroundElement(id) == null)
         throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void DoExecute() => resolve().FindBackgroundElement(id)!.Bounds = to;
   protected override void PrepareUndo()
   {
      if (resolve().FindBackgroundElement(id) == null)
         throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void DoUndo() => resolve().FindBackgroundElement(id)!.Bounds = from;
}

public sealed class CorkboardBackgroundTextCommand : Command
{
   private Func<CorkboardManager> resolve;
   private Guid id;
   private string from;
   private string to;

   public CorkboardBackgroundTextCommand(Func<CorkboardManager> resolve, Guid id, string from, string to)
   {
      this.resolve = resolve;
      this.id = id;
      this.from = from;
      this.to = to;
   }

   public override string DisplayLabel => "Rename background annotation";
   public override ChangeSet DescribeChanges() =>
      CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Metadata);
   protected override bool HasWork() => from != to;
   protected override Command? CreateShadowCommand() =>
      new CorkboardBackgroundTextCommand(() => resolve().CloneDeep(), id, from, to);

   protected override void ValidateResolution()
   {
      if (resolve().FindBackgroundElement(id) == null)
         throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void DoExecute() => resolve().FindBackgroundElement(id)!.Text = to;
   protected override void PrepareUndo()
   {
      if (resolve().FindBackgroundElement(id) == null)
         throw new HighLevelValidateException("Background element is missing.");
   }

   protected override void DoUndo() => resolve().FindBackgroundElement(id)!.Text = from;
}

public sealed class CorkboardBackgroundBoundsManyCommand : Command
{
   private Func<CorkboardManager> resolve;
   /// <summary>
   /// Keyed by element Id, so each element appears at most once. Each value holds the bounds to
   /// restore on undo and the bounds to apply.
   /// </summary>
   private IReadOnlyDictionary<Guid, (Rect From, Rect To)> moves;

   public CorkboardBackgroundBoundsManyCommand(
      Func<CorkboardManager> resolve, IReadOnlyDictionary<Guid, (Rect From, Rect To)> moves)
   {
      this.resolve = resolve;
      this.moves = moves;
   }

   public override string DisplayLabel => "Arrange background annotations";
   public override ChangeSet DescribeChanges() =>
      CommandChangeScope.Describe<CorkboardBackgroundElement>(ChangeAspects.Layout);
   /// <summary>
   /// True if at least one entry actually moves. With three entries where only one has From != To,
   /// the command still runs and assigns all three.
   /// </summary>
   protected override bool HasWork() => moves.Any(move => move.Value.From != move.Value.To);
   protected override Command? CreateShadowCommand() =>
      new CorkboardBackgroundBoundsManyCommand(() => resolve().CloneDeep(), moves);

   protected override void ValidateResolution()
   {
      // All Ids are checked here in one pass, so a single missing element fails validation.
      // DoExecute has no per-element check of its own.
      if (moves.Keys.Any(id => resolve().FindBackgroundElement(id) == null))
         throw new HighLevelValidateException("A background element is missing.");
   }

   protected override void DoExecute()
   {
      foreach (var (id, move) in moves)
         resolve().FindBackgroundElement(id)!.Bounds = move.To;
   }

   protected override void PrepareUndo()
   {
      // Resolves once and reuses the manager for every lookup, whereas ValidateResolution and
      // DoExecute call resolve once per element.
      var manager = resolve();
      if (moves.Keys.Any(id => manager.FindBackgroundElement(id) == null))
         throw new HighLevelValidateException("A background element is missing.");
   }

   protected override void DoUndo()
   {
      var manager = resolve();
      foreach (var (id, move) in moves)
         manager.FindBackgroundElement(id)!.Bounds = move.From;
   }
}
