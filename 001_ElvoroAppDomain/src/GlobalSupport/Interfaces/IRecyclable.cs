using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.GlobalSupport.Interfaces;

/// <summary>
/// An entity that can sit in the project's <see cref="Project.RecycleBin"/>: deleted items are kept
/// there by id until they are restored or purged.
/// </summary>
public interface IRecyclable : IUnique
{
}
