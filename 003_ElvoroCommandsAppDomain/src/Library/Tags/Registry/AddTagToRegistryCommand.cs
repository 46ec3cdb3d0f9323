/*
 * Adds a tag to a TagRegistry through the shared add-to-registry base, choosing between
 * registering it as new and restoring it. The two factory methods fix that choice when the command
 * is created, and shadow copies carry it forward so that a copy made after admission restores the
 * tag rather than registering it.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;


namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;


internal sealed class AddTagToRegistryCommand : AddToRegistryCoreCommand<TagRegistry, BaseTag>
{
  private readonly bool _restored;
  private AddTagToRegistryCommand(Func<TagRegistry> resolveRegistry, BaseTag tag, bool restored)
    : base(resolveRegistry, tag, registry => registry.CloneShallow(), null)
  {
    _restored = restored;
  }


  public static AddTagToRegistryCommand ForNewTag(Func<TagRegistry> resolveRegistry, BaseTag tag)
    => new(resolveRegistry, tag, false);
  public static AddTagToRegistryCommand ForRestoredTag(Func<TagRegistry> resolveRegistry, BaseTag tag)
    => new(resolveRegistry, tag, true);
  protected override void Register(TagRegistry registry, BaseTag entity)
  {
    // Once IsAdmitted is true, RestoreTag is used even for a command created by ForNewTag.
    if (_restored || IsAdmitted)
      registry.RestoreTag(entity);
    else
      registry.RegisterTag(entity);
  }
  protected override void Unregister(TagRegistry registry, BaseTag entity)
    => registry.UnregisterTag(entity);
  protected override Command CreateShadowOver(Func<TagRegistry> resolveClone)
    => new AddTagToRegistryCommand(resolveClone, Entity, _restored || IsAdmitted);
}
