/*
 * Adds a tag type to a TagRegistry, picking RestoreTagType or RegisterTagType from three flags. On
 * undo it either removes the type from Types directly or calls UnregisterTagType. The public
 * constructor leaves the re-admission flag false; only CreateShadowOver sets it, folding in
 * IsAdmitted so that a shadow built after admission restores the type.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;


namespace Elvoro.Commands.AppDomain.Library.Tags.Registry;


internal sealed class AddTagTypeToRegistryCommand : AddToRegistryCoreCommand<TagRegistry, TagType>
{
  private readonly bool _preserveReferencesOnUndo;
  private readonly bool _isValidatedCatalogRestore;
  private readonly bool _reAdmitted;
  public AddTagTypeToRegistryCommand(
    Func<TagRegistry> resolveRegistry,
    TagType type,
    bool preserveReferencesOnUndo = false,
    bool isValidatedCatalogRestore = false)
    : this(resolveRegistry, type, preserveReferencesOnUndo, isValidatedCatalogRestore, false)
  { }


  private AddTagTypeToRegistryCommand(
    Func<TagRegistry> resolveRegistry,
    TagType type,
    bool preserveReferencesOnUndo,
    bool isValidatedCatalogRestore,
    bool reAdmitted)
    : base(resolveRegistry, type, registry => registry.CloneShallow(), null)
  {
    _preserveReferencesOnUndo = preserveReferencesOnUndo;
    _isValidatedCatalogRestore = isValidatedCatalogRestore;
    _reAdmitted = reAdmitted;
  }


  protected override void Register(TagRegistry registry, TagType entity)
  {
    // Any one of the three conditions is enough to restore, so RegisterTagType runs only for a
    // command from the public constructor that is not yet admitted and not a validated catalog
    // restore.
    if (_isValidatedCatalogRestore || _reAdmitted || IsAdmitted)
      registry.RestoreTagType(entity);
    else
      registry.RegisterTagType(entity);
  }


  protected override void Unregister(TagRegistry registry, TagType entity)
  {
    // With the flag set, undo removes the entity from Types directly instead of calling
    // UnregisterTagType.
    if (_preserveReferencesOnUndo)
      registry.Types.Remove(entity);
    else
      registry.UnregisterTagType(entity);
  }


  protected override Command CreateShadowOver(Func<TagRegistry> resolveClone)
    => new AddTagTypeToRegistryCommand(
      resolveClone,
      Entity,
      _preserveReferencesOnUndo,
      _isValidatedCatalogRestore,
      _reAdmitted || IsAdmitted);
}
