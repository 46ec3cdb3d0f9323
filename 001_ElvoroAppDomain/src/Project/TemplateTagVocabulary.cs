/*
 * Seeds a library with the tag vocabulary for one project template. Register first whitelists the
 * template's character trait on the already registered default Character type. Then, for each
 * bespoke type definition, it registers the type, resolves the type's trait keys against the
 * registry, whitelists them for the type, builds the type's default trait folder from them and
 * adds a folder for the type to the library. Type ids and bespoke key ids are parsed from fixed
 * strings, so repeated runs produce the same ids. Blank yields no character trait and no
 * definitions, so nothing is added.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Project;

/// <summary>
/// Registers the per-template bespoke tag vocabulary. Each template gets distinct bespoke
/// types with deterministic ids, so the same template registers the same vocabulary into
/// any library. Blank registers none.
/// Templates that carry a uniqueness invariant also whitelist their canonical character
/// trait in the default Character type.
/// </summary>
internal static class TemplateTagVocabulary
{
    internal static void Register(LibraryManager library, ProjectTemplate template)
    {
        ArgumentNullException.ThrowIfNull(library);
        // This runs before any type is created, so an undefined template value throws from
        // UniqueCharacterTrait and leaves the library untouched.
        RegisterUniqueCharacterTrait(library, template);

        foreach (var definition in Definitions(template))
        {
            // Each type gets its own freshly built root folder, and its color comes from the
            // definition's hex string.
            var type = new TagType(
                definition.TypeId,
                definition.Name,
                new TagFolderBuilder("TagType_Root").Build())
            {
                Color = Workspace.Support.Properties.ItemColor.FromHex(definition.ColorHex)
            };
            // The type is registered before its keys are whitelisted, so the whitelist entries
            // below refer to a type the registry already holds.
            library.Registry.RegisterTagType(type);

            // ToList resolves each key once. The resolved keys, not the authored ones, feed both
            // the whitelist loop and the default folder, and a lazy Select would repeat the
            // resolution on each pass.
            var traitKeys = definition.Keys
                .Select(key => InstantiateDefaultTags.ResolveOrRegisterProjectTraitKey(library.Registry, key))
                .ToList();
            foreach (var key in traitKeys)
            {
                library.EnsureTraitKeyRepresented(key);
                library.Registry.AddTypeToTraitWhitelist(key, type);
            }

            // The folder is built from the same resolved keys that were whitelisted, and it is
            // attached to the type before the type's library folder is added.
            var defaultFolder = library.BuildDefaultTraitFolder("TagType_Root", traitKeys);
            type.SetDefaultFolder(defaultFolder);
            library.AddTagFolder(new TagFolder(type.Name, type));
        }
    }

    private static void RegisterUniqueCharacterTrait(LibraryManager library, ProjectTemplate template)
    {
        var bespokeTrait = UniqueCharacterTrait(template);
        if (bespokeTrait is null)
            return;

        var resolvedTrait = InstantiateDefaultTags.ResolveOrRegisterProjectTraitKey(library.Registry, bespokeTrait);
        library.EnsureTraitKeyRepresented(resolvedTrait);

        // First throws InvalidOperationException if the default Character type is absent, so that
        // type has to be registered before Register is called for a non-Blank template.
        var characterType = library.Registry.Types.Items.First(type =>
            type.Id.Equals(DefaultTagTypes.Character.Id));
        library.Registry.AddTypeToTraitWhitelist(resolvedTrait, characterType);
    }

    /// <summary>
    /// The character presence trait a non-Blank template's "one per character" model
    /// depends on: Interiority for Novel, Voice for Screenplay, Archetype for RPG.
    /// </summary>
    internal static TraitKey? UniqueCharacterTrait(ProjectTemplate template) => template switch
    {
        ProjectTemplate.Blank => null,
        ProjectTemplate.Novel => DefaultTraitKeys.Interiority,
        ProjectTemplate.Screenplay => DefaultTraitKeys.Voice,
        ProjectTemplate.Rpg => DefaultTraitKeys.Archetype,
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, null)
    };

    private sealed record TypeDefinition(
        TagTypeId TypeId,
        string Name,
        string ColorHex,
        IReadOnlyList<TraitKey> Keys);

    /// <summary>
    /// Blank returns an empty list, so the loop in Register does nothing. Novel and Screenplay
    /// define two types each, Rpg defines three, and any other value throws.
    /// </summary>
    private static IReadOnlyList<TypeDefinition> Definitions(ProjectTemplate template) => template switch
    {
        ProjectTemplate.Blank => [],
        ProjectTemplate.Novel =>
        [
            Define("b0000001-0000-0000-0000-000000000000",
                "Theme", "#806B91",
                DefaultTraitKeys.RoleInStory, DefaultTraitKeys.Secrets),
            Define("b0000002-0000-0000-0000-000000000000",
                "Motif", "#92735F",
                DefaultTraitKeys.Description, DefaultTraitKeys.RoleInStory)
        ],
        ProjectTemplate.Screenplay =>
        [
            Define("b0000003-0000-0000-0000-000000000000",
                "Set Piece", "#8E665B",
                DefaultTraitKeys.Description, DefaultTraitKeys.RoleInStory),
            Define("b0000004-0000-0000-0000-000000000000",
                "Production Element", "#657C87",
                DefaultTraitKeys.Resources, DefaultTraitKeys.Limitations, DefaultTraitKeys.Condition)
        ],
        ProjectTemplate.Rpg =>
        [
            Define("b0000005-0000-0000-0000-000000000000",
                "Quest", "#8C7048",
                DefaultTraitKeys.RoleInStory, DefaultTraitKeys.Secrets),
            Define("b0000006-0000-0000-0000-000000000000",
                "Encounter", "#8A5F67",
                DefaultTraitKeys.Description, DefaultTraitKeys.Relationships, DefaultTraitKeys.RoleInStory),
            // Rule fields: when it applies, what the table does, how the result is determined.
            Define("b0000007-0000-0000-0000-000000000000",
                "Rule", "#66758A",
                Bespoke(19, "Trigger", "When does this rule apply?"),
                Bespoke(20, "Procedure", "What does the table do?"),
                Bespoke(21, "Resolution", "How is the result determined?"),
                DefaultTraitKeys.Limitations)
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, null)
    };

    /// <summary>
    /// Guid.Parse throws FormatException on a malformed id string, and the params keys become the
    /// definition's key list in the order given.
    /// </summary>
    private static TypeDefinition Define(string typeId, string name, string colorHex, params TraitKey[] keys)
        => new(new TagTypeId(Guid.Parse(typeId)), name, colorHex, keys);

    /// <summary>Template-bespoke cards; stable across templates and runs.</summary>
    private static TraitKey Bespoke(int idSuffix, string name, string prompt)
        => new(new TraitKeyId(Guid.Parse($"70000000-0000-0000-0000-{idSuffix:000000000000}")),
            name, prompt);
}
