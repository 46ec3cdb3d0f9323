/*
 * Replaces a tag's relationship starts with a requested list after checking it, and undoes the
 * change by putting back the old list. ValidateAdmission snapshots the current seeds and the
 * admitted new ones. HasWork compares the two lists, and DoExecute and DoUndo write one or the
 * other through Apply. Tags are found through a resolver, which the second constructor builds from
 * a registry's FindTag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Library.Tags.TagManager;


namespace Elvoro.Commands.AppDomain.Library.Tags.Relationships;


public sealed class SetTagRelationshipStartsCommand : Command
{
  private readonly IReadOnlyList<TagRelationshipSeed> _requestedSeeds;
  private readonly Func<TagId, BaseTag?> _resolveTag;
  private readonly TagId _tagId;
  private List<TagRelationshipSeed> _admittedNewSeeds = new();
  private List<TagRelationshipSeed> _oldSeeds = new();


  public SetTagRelationshipStartsCommand(
  Func<TagId,
    BaseTag?> resolveTag,
    TagId tagId,
    IReadOnlyList<TagRelationshipSeed> requestedSeeds)
  {
    _resolveTag = resolveTag;
    _tagId = tagId;
    _requestedSeeds = requestedSeeds;
  }


  public SetTagRelationshipStartsCommand(
    Func<TagRegistry> resolveRegistry,
    TagId tagId,
    IReadOnlyList<TagRelationshipSeed> requestedSeeds)
    : this(id => resolveRegistry().FindTag(id), tagId, requestedSeeds)
  { }


  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    ResolveTag();
  }


  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();
    var tag = ResolveTag();
    // ToList copies the seeds, so the Clear in Apply does not empty this snapshot.
    _oldSeeds = tag.RelationshipStarts.ToList();
    _admittedNewSeeds = Admit(tag, _requestedSeeds);
  }


  public override ChangeSet DescribeChanges()
    => ChangeSet.Create(CommandChangeScope.ForEntity<BaseTag>(), ChangeAspects.Association);


  /// <summary>
  /// The comparison is order-sensitive, so reordering the same seeds counts as work. Before
  /// ValidateAdmission both lists are empty and this returns false.
  /// </summary>
  protected override bool HasWork() => !_oldSeeds.SequenceEqual(_admittedNewSeeds);


  protected override Command CreateShadowCommand()
  {
    var targetClone = ResolveTag().CloneShallow();
    return new SetTagRelationshipStartsCommand(
      id => id == _tagId ? targetClone : _resolveTag(id),
      _tagId,
      _requestedSeeds);
  }


  protected override void DoExecute() => Apply(_admittedNewSeeds);
  protected override void DoUndo() => Apply(_oldSeeds);


  private void Apply(IEnumerable<TagRelationshipSeed> seeds)
  {
    var tag = ResolveTag();
    tag.RelationshipStarts.Clear();
    tag.RelationshipStarts.AddRange(seeds);
  }


  private List<TagRelationshipSeed> Admit(BaseTag source, IReadOnlyList<TagRelationshipSeed> seeds)
  {
    var targets = new HashSet<Guid>();
    foreach (var seed in seeds)
    {
      if (seed.TargetTagId == source.Id.Value)
        throw new HighLevelValidateException("A tag cannot hold a relationship to itself.");
      if (_resolveTag(new TagId(seed.TargetTagId)) is null)
        throw new HighLevelValidateException("A requested relationship target no longer exists.");
      // HashSet.Add returns false on a repeat, so targets A, B, A fail at the third seed.
      if (!targets.Add(seed.TargetTagId))
        throw new HighLevelValidateException("A relationship target was requested more than once.");
    }
    return seeds.ToList();
  }


  private BaseTag ResolveTag() => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");
}
