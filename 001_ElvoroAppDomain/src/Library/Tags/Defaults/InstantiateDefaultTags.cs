/*
 * Seeds a TagRegistry from the default templates. It adds trait keys and tag types as clones, and
 * it skips any already present by id, and for types also by name. It then whitelists trait keys
 * per type. RegisterDefaultTraitCompatibility only links a type and key that the registry already
 * holds with matching ids, so it does nothing useful unless the types and keys were registered
 * first.
 */
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library.Tags.Defaults;

/// <summary>
/// Populates the built-in types and their definition-level trait-key compatibility whitelists.
/// Default tag instances (Player, NPCs) are NOT registered automatically -
/// they are per-project bootstrap content owned by the caller.
/// </summary>
public static class InstantiateDefaultTags
{
 public static void RegisterDefaultTraitCompatibility(TagRegistry registry)
 {
  foreach (var definition in DefaultTagTypes.AllDefinitions)
  {
   // A definition whose type is not found in the registry is skipped without error.
   var type = FindById(registry.Types.Items, definition.Type.Id);
   if (type is null)
    continue;

   foreach (var templateKey in definition.WhitelistedTraits)
   {
    var key = FindById(registry.TraitKeys.Items, templateKey.Id);
    if (key is null)
     continue;
    registry.AddTypeToTraitWhitelist(key, type);
   }
  }
 }

 public static void RegisterDefaultTraitKeys(TagRegistry registry)
 {
  foreach (var templateKey in DefaultTraitKeys.All)
  {
   // A clone of the template is added, not the template instance itself.
   if (registry.TraitKeys.Exists(templateKey))
    continue;
   registry.TraitKeys.Add(templateKey.CloneShallow(), allowDuplicateName: false);
  }
 }

 public static void RegisterShowcaseTraitKeys(TagRegistry registry)
 {
  RegisterDefaultTraitKeys(registry);
 }

 public static void RegisterDefaultTagTypes(TagRegistry registry)
 {
  foreach (var typeTemplate in DefaultTagTypes.All)
  {
   // Skipped if the same type exists, or if any type already uses the template's name.
   if (registry.Types.Exists(typeTemplate) || registry.Types.Exists(typeTemplate.Name))
    continue;

   // Each trait key on the template is swapped for the registry's key with the same id. If there
   // is none, a clone is registered, so the new type points at the project's keys.
   var projectType = typeTemplate.CloneShallowWithMappedTraitKeys(key => ResolveOrRegisterProjectTraitKey(registry, key));
   registry.RegisterTagType(projectType);
  }
 }

 internal static TraitKey ResolveOrRegisterProjectTraitKey(TagRegistry registry, TraitKey templateKey)
 {
  var existing = FindById(registry.TraitKeys.Items, templateKey.Id);
  if (existing is not null)
   return existing;

  var clone = templateKey.CloneShallow();
  registry.TraitKeys.Add(clone, allowDuplicateName: false);
  return clone;
 }

 private static T? FindById<T, TId>(IReadOnlyList<T> items, TId id)
  where T : class, IUnique
  where TId : struct, IEntityId
 {
  foreach (var item in items)
  {
   // Returns the first item whose Id equals id.Value, or null if nothing matches or the list is
   // empty.
   if (item.Id.Equals(id.Value))
    return item;
  }

  return null;
 }
}
