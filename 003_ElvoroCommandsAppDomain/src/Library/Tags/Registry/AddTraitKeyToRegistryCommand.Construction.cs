/*
 * Builds the command from a registry resolver and a trait key, passes the base a shallow-cloning
 * function for the registry and null, then keeps the undo flag.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;

namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;

internal sealed partial class AddTraitKeyToRegistryCommand
{
  public AddTraitKeyToRegistryCommand(
    Func<TagRegistry> resolveRegistry,
    TraitKey key,
    bool preserveReferencesOnUndo = false)
    : base(resolveRegistry, key, registry => registry.CloneShallow(), null)
  {
    // The constructor only stores this flag; it is false unless the caller passes true.
    _preserveReferencesOnUndo = preserveReferencesOnUndo;
  }
}
