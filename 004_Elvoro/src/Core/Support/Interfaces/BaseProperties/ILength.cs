/*
 * Exposes a read-only integer Length for any implementing type.
 */
namespace Elvoro.Core.Support.Interfaces.BaseProperties;

public interface ILength
{
    int Length { get; }
}
