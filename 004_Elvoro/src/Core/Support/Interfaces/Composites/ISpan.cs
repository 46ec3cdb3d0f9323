using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Composites;

/// <summary>
/// An item of a span track: it carries only a length, and its start comes from the lengths of
/// the spans before it.
/// </summary>
public interface ISpan : IUnique, ILength
{
}
