/*
 * Removes a tag from a TagRegistry and undoes the removal by reinserting the tag at its old
 * position. ValidateResolution fetches the tag object by id, and ValidateAdmission records its
 * index. Both values are kept for DoUndo.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;


namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;


internal sealed class RemoveTagFromRegistryCommand : Command
{
  private Func<TagRegistry> _resolveRegistry;
  private TagId _tagId;
  private int _index;
  [CreationOwned] private BaseTag _tag;
  public RemoveTagFromRegistryCommand(Func<TagRegistry> resolveRegistry, TagId tagId) { _resolveRegistry = resolveRegistry; _tagId = tagId; }
  public RemoveTagFromRegistryCommand(TagRegistry registry, BaseTag tag) : this(() => registry, tag.Id) { }
  protected override bool HasWork() => true;
  protected override Command CreateShadowCommand() { var clone = _resolveRegistry().CloneShallow(); return new RemoveTagFromRegistryCommand(() => clone, _tagId); }
  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    _tag = _resolveRegistry().Tags.Get(_tagId.Value);
  }

  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();
    // Without this index, undo could not put the tag back where it was in Tags; it defaults to 0
    // until admission runs.
    _index = _resolveRegistry().Tags.IndexOf(_tagId.Value);
  }

  protected override void DoExecute() => _resolveRegistry().UnregisterTag(_tag);
  protected override void PrepareUndo()
  {
    base.PrepareUndo();
    // Runs the name-conflict check for the removed tag before DoUndo inserts it again.
    _resolveRegistry().ThrowIfConflictingTagName(_tag);
  }
  protected override void DoUndo() => _resolveRegistry().Tags.Insert(_index, _tag, true);
}
