/*
 * Gives library definition folders their own id type around one Guid. Record equality compares
 * that Guid, ordering follows Guid.CompareTo, and the attribute routes JSON through the shared
 * Guid converter.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<LibraryDefinitionFolderId>))]
public readonly record struct LibraryDefinitionFolderId(Guid Value) : IEntityId<LibraryDefinitionFolderId>
{
    public static readonly LibraryDefinitionFolderId None = new(Guid.Empty);
    public static LibraryDefinitionFolderId New() => new(Guid.NewGuid());
    public static LibraryDefinitionFolderId FromGuid(Guid value) => new(value);

    public int CompareTo(LibraryDefinitionFolderId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
