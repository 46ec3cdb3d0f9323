namespace Elvoro.Core.Support.Interfaces.BaseProperties;

/// <summary>
/// Marker for entities that other data points at only softly: a command that cannot find one
/// by id ends as a harmless no-op instead of failing.
/// </summary>
public interface ISoftLinkEntity : IUnique
{
}
