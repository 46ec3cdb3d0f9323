/*
 * Carries the current edition's major number and version string, both always written under
 * camel-case JSON names.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record ProductReleaseResponse(
    [property: JsonPropertyName("currentEditionMajor")] int CurrentEditionMajor,
    [property: JsonPropertyName("currentVersion")] string CurrentVersion);
