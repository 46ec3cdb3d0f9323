/*
 * Marker attribute for properties, fields or parameters, applied at most once and not inherited.
 */
namespace Elvoro.Core.CommandCore;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter,
    AllowMultiple = false, Inherited = false)]
public sealed class CreationOwnedAttribute : Attribute
{
}
