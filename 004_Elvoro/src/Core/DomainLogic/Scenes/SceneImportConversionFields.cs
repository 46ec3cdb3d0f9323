/*
 * Describes a scene as comparable parts: string signatures for single fields and collections of
 * items for repeated content. Each item pairs a stable identity with a content signature, so two
 * scenes can be compared part by part.
 */
namespace Elvoro.Core.DomainLogic.Scenes;

/// <summary>
/// A record struct, so two identities are equal only when both Kind and Value match. The explicit
/// init properties take their starting values from the positional parameters of the same names.
/// </summary>
public readonly record struct SceneComparisonIdentity(string Kind, Guid Value)
{
    public string Kind { get; init; } = Kind;
    public Guid Value { get; init; } = Value;
}

public sealed record SceneComparisonItem(SceneComparisonIdentity StableId, string ContentSignature);

public sealed record SceneComparisonCollection(IReadOnlyList<SceneComparisonItem> Items, bool OrderMatters = false)
{
    /// <summary>
    /// One shared instance for the whole process: an empty list with OrderMatters left false.
    /// </summary>
    public static SceneComparisonCollection Empty { get; } = new([]);
}

public sealed record SceneComparisonSnapshot : IEquatable<SceneComparisonSnapshot>
{
	/// <summary>
	/// Signatures default to the empty string, so a field that is never set still compares equal to
	/// another field that is never set.
	/// </summary>
	public string ManuscriptSignature { get; init; } = string.Empty;
	public string SummarySignature { get; init; } = string.Empty;
	public string NotesSignature { get; init; } = string.Empty;
	public string StatusSignature { get; init; } = string.Empty;
	public string PointOfViewSignature { get; init; } = string.Empty;
	public string OnScreenSignature { get; init; } = string.Empty;
	public string MetadataSignature { get; init; } = string.Empty;

	/// <summary>
	/// Unset collections all point to the shared Empty instance rather than to null.
	/// </summary>
	public SceneComparisonCollection Beats { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Markers { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Metrics { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Tags { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Notes { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Outcomes { get; init; } = SceneComparisonCollection.Empty;
	public SceneComparisonCollection Relationships { get; init; } = SceneComparisonCollection.Empty;
}
