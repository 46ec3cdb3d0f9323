/*
 * Removes every relationship seed on one tag whose target is in a given set of tag ids,
 * remembering each removed seed with its index. ValidateResolution builds that list from the tag's
 * current RelationshipStarts, and HasWork, DoExecute and DoUndo all work from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;


namespace Elvoro.Commands.AppDomain.Library.Tags.Relationships;


public sealed class RemoveTagRelationshipSeedsCommand : Command
{
  private readonly Func<BaseTag> _resolveTag;
  private readonly IReadOnlyCollection<TagId> _targetTagIds;
  private readonly List<(TagRelationshipSeed Seed, int Index)> _removedSeeds = new();


  public RemoveTagRelationshipSeedsCommand(Func<BaseTag> resolveTag, IReadOnlyCollection<TagId> targetTagIds)
  {
    _resolveTag     = resolveTag;
    _targetTagIds   = targetTagIds;
  }


  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    var targets = _targetTagIds.Select(targetTagId => targetTagId.Value).ToHashSet();
    var seeds = _resolveTag().RelationshipStarts;
    // The list is cleared first so that a repeated resolution does not add the same seeds twice.
    _removedSeeds.Clear();
    for (var index = 0; index < seeds.Count; index++)
    {
      if (targets.Contains(seeds[index].TargetTagId))
        _removedSeeds.Add((seeds[index], index));
    }
  }


  protected override bool HasWork() => _removedSeeds.Count > 0;


  protected override Command CreateShadowCommand()
  {
    var tagClone = _resolveTag().CloneShallow();
    // The shadow starts with an empty removal list and fills it from the clone when its own
    // ValidateResolution runs.
    return new RemoveTagRelationshipSeedsCommand(() => tagClone, _targetTagIds);
  }


  protected override void DoExecute()
  {
    var seeds = _resolveTag().RelationshipStarts;
    // Removing from the highest index down keeps the lower stored indices valid. With matches at 1
    // and 3, removing 1 first would shift the old 3 to 2.
    foreach (var removedSeed in _removedSeeds.OrderByDescending(removedSeed => removedSeed.Index))
      seeds.RemoveAt(removedSeed.Index);
  }


  protected override void DoUndo()
  {
    var seeds = _resolveTag().RelationshipStarts;
    // Reinserting in ascending order rebuilds the original positions. Math.Min appends instead of
    // throwing when the list is shorter than a stored index.
    foreach (var removedSeed in _removedSeeds.OrderBy(removedSeed => removedSeed.Index))
      seeds.Insert(Math.Min(removedSeed.Index, seeds.Count), removedSeed.Seed);
  }
}
