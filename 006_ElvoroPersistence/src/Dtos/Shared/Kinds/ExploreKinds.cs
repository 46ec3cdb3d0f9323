/*
 * Enumerations that separate an item kind from its folder kind; TagExploreKind lists three tag
 * kinds plus a folder. Values are implicit from zero in declaration order.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Shared.Kinds;

public enum LibraryDefinitionExploreKind
{
    Definition,
    Folder
}

public enum BackgroundNoteExploreKind
{
    BackgroundNote,
    BackgroundNoteFolder
}

public enum AssetExploreKind
{
    ImageAsset,
    AssetFolder
}

public enum SceneExploreKind
{
    SceneData,
    SceneFolder
}

public enum TraitKeyItemKind
{
    TraitKey,
    TraitKeyFolder
}

public enum TagItemKind
{
    Trait,
    TraitFolder
}

public enum TagExploreKind
{
    Character,
    Location,
    Custom,
    TagFolder
}
