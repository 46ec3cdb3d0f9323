/*
 * Adds a trait key to a TagRegistry through the shared add-to-registry base. Registering calls
 * RegisterTraitKey, while undo depends on _preserveReferencesOnUndo.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;


namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;


internal sealed partial class AddTraitKeyToRegistryCommand : AddToRegistryCoreCommand<TagRegistry, TraitKey>
{
  private bool _preserveReferencesOnUndo;
  protected override void Register(TagRegistry registry, TraitKey entity)
    => registry.RegisterTraitKey(entity);
  protected override void Unregister(TagRegistry registry, TraitKey entity)
  {
    // When set, the key is only dropped from TraitKeys; when cleared, UnregisterTraitKey runs
    // instead. Shadows copy the flag.
    if (_preserveReferencesOnUndo)
      registry.TraitKeys.Remove(entity);
    else
      registry.UnregisterTraitKey(entity);
  }
  protected override Command CreateShadowOver(Func<TagRegistry> resolveClone)
    => new AddTraitKeyToRegistryCommand(resolveClone, Entity, _preserveReferencesOnUndo);
}
