/*
 * Requires a readable and writable string Name on implementers.
 */
namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface IName
{
    public string Name { get; set; }
}
