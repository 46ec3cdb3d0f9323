/*
 * Adds a tag type to a trait key's whitelist in a TagRegistry, addressing both by id so each call
 * looks them up in whichever registry the resolver returns. ValidateAdmission records whether the
 * key had an AllowedTypes entry, and DoUndo uses that to put the registry back in the same shape.
 */
using System;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using System.Linq;


namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;


public class AddTypeToTraitWhitelistCommand : Command
{
  private Func<TagRegistry> _resolveRegistry;
  private TraitKeyId _keyId;
  private TagTypeId _typeId;
  private bool _startedUnrestricted;
  public AddTypeToTraitWhitelistCommand(Func<TagRegistry> resolveRegistry, TraitKeyId keyId, TagTypeId typeId) { _resolveRegistry = resolveRegistry; _keyId = keyId; _typeId = typeId; }
  public AddTypeToTraitWhitelistCommand(TagRegistry registry, TraitKey key, Elvoro.AppDomain.Library.Tags.TagType type) : this(() => registry, key.Id, type.Id) { }
  /// <summary>
  /// There is work only when the type is not already among GetAllowedTypes for the key.
  /// </summary>
  protected override bool HasWork()
  {
    var registry = _resolveRegistry(); var key = registry.TraitKeys.Get(_keyId.Value);
    return !registry.GetAllowedTypes(key).Contains(registry.Types.Get(_typeId.Value));
  }
  /// <summary>
  /// The shadow works on a shallow clone of the registry and re-resolves both ids inside it.
  /// </summary>
  protected override Command CreateShadowCommand() { var clone = _resolveRegistry().CloneShallow(); return new AddTypeToTraitWhitelistCommand(() => clone, _keyId, _typeId); }
  protected override void ValidateResolution()
  {
    base.ValidateResolution();
    var registry = _resolveRegistry();
    registry.Types.Get(_typeId.Value);
    registry.TraitKeys.Get(_keyId.Value);
  }

  protected override void ValidateAdmission()
  {
    base.ValidateAdmission();
    var registry = _resolveRegistry();
    var key = registry.TraitKeys.Get(_keyId.Value);
    // Records whether AllowedTypes held no entry for the key before this command ran.
    _startedUnrestricted = !registry.AllowedTypes.ContainsKey(key);
  }

  protected override void DoExecute() { var registry = _resolveRegistry(); registry.AddTypeToTraitWhitelist(registry.TraitKeys.Get(_keyId.Value), registry.Types.Get(_typeId.Value)); }
  protected override void DoUndo()
  {
    var registry = _resolveRegistry(); var key = registry.TraitKeys.Get(_keyId.Value);
    // If there was no entry, deleting the key's whole entry restores that state; removing only the
    // type would leave an entry behind.
    if (_startedUnrestricted)
      registry.AllowedTypes.Remove(key);
    else
      registry.RemoveTypeFromTraitWhitelist(key, registry.Types.Get(_typeId.Value));
  }
}
